/*
 * SQLite row in the SubcodeSuggestions table that keeps a subcode and its usage count for each
 * origin. It is stored through GeneralDatabase via IGeneralData.
 */
using System;

namespace Polaris.Data
{
    [SQLite.TableAttribute("SubcodeSuggestions")]
    [Serializable]
    public class SubcodeSuggestion : IGeneralData
    {
        [SQLite.AutoIncrementAttribute]
        [SQLite.PrimaryKeyAttribute]
        public long ID {get;set;}
        public string Origin { get; set; }
        public string Subcode { get; set; }
        public int UsageCount { get; set; }
    }
}
