/*
 * Serializable data for one legend entry: its name, priority and two color strings.
 */
using System;

namespace PolarisApi
{
    [Serializable]
    public class LegendDefinition
    {
        public string Name { get; set; }
        public int Priority { get; set; }
        public string Color { get; set; }
        public string TextColor { get; set; }
    }
}
