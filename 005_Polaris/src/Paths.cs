/*
 * Fixed file names, with no folder, for the app's JSON data: settings, originators, routes,
 * responses, locators, views and holidays.
 */
namespace Polaris
{
    public static class Paths
    {
        public const string SettingsFile = "settings.json";
        public const string OriginatorFile = "originators.json";
        public const string RoutesFile = "routes.json";
        public const string ResponseFile = "responses.json";
        public const string LocatorsFile = "locators.json";
        public const string ViewsFile = "views.json";
        public const string HolidaysFile = "holidays.json";
    }
}
