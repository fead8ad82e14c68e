/*
 * Per-origin configuration strings: SQL and local table names, the ID field, two clause strings
 * and two URLs, plus a legend configuration.
 */
namespace PolarisApi
{
    public class OriginDefinition
    {
        public string Name;
        public string SqlTable;
        public string IDField;
        public string OpenTicketsClause;
        public string DueSoonClause;
        public string LocalTable;
        public string HistoryURL;
        public string MapURL;
        public LegendConfig Legend;
    }
}
