/*
 * SQLite row in the RecentResponses table that pairs an origin with a response code. It can be
 * stored through GeneralDatabase because it implements IGeneralData.
 */
using System;

namespace Polaris.Data
{
    [SQLite.TableAttribute("RecentResponses")]
    [Serializable]
    public class RecentResponse : IGeneralData
    {
        [SQLite.AutoIncrementAttribute]
        [SQLite.PrimaryKeyAttribute]
        public long ID {get;set;}
        public string Origin { get; set; }
        public string ResponseCode { get; set; }
    }
}
