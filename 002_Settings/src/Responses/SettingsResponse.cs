using System;
using System.Collections.Generic;

namespace PolarisApi
{
    public class SettingsResponse : ApiResponse
    {
        public List<String> Keys;
        public List<String> Values;

        public SettingsResponse() : base()
        {
        }
    }
}
