/*
 * Settings sent as parallel Keys and Values lists, with a dictionary view that is not serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PolarisApi
{
    public class SettingsResponse : ApiResponse
    {
        public List<String> Keys;
        public List<String> Values;
        [JsonIgnore]
        public Dictionary<String, String> Settings => Keys?.Zip(Values, (k, v) => new { k, v }).GroupBy(p => p.k).ToDictionary(g => g.Key, g => g.Last().v);

        public SettingsResponse() : base()
        {
        }
    }
}
