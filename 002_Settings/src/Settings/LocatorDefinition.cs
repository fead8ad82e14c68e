/*
 * Plain record of a locator's name, route, screen name and location.
 */
namespace PolarisApi
{
    public class LocatorDefinition
    {
        public string Name;
        public string Route;
        public string ScreenName;
        public string Location;
    }
}
