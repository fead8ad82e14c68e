/*
 * Holds device details as plain strings; LoginController copies each property into the login body
 * under a matching "Device" key.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PolarisApi
{
    public class DeviceData
    {

        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Platform { get; set; }
        public string Idiom { get; set; }
        public DeviceData()
        {
        }
    }
}
