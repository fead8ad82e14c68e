/*
 * XML root element named Config, holding a list of LegendDefinition entries that starts empty.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PolarisApi
{
    [Serializable]
    [XmlRoot("Config")]
    public class LegendConfig
    {
        public List<LegendDefinition> Legend { get; set; } = new List<LegendDefinition>();
    }
}
