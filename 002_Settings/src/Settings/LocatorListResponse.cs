/*
 * ApiResponse listing LocatorDefinition entries; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class LocatorListResponse : ApiResponse
    {
        public List<LocatorDefinition> Locators = new List<LocatorDefinition>();

        public LocatorListResponse() : base()
        {
        }
    }
}
