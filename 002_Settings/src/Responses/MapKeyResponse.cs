/*
 * Describes one map key record: dataset, file, hash, key string, and creation and expiry times.
 */
using System;

namespace PolarisApi
{
    public class MapKeyResponse : ApiResponse
    {
        public string Dataset;
        public string File;
        public string Hash;
        public string Key;
        public DateTime CreatedOn;
        public DateTime ExpiresOn;

        public MapKeyResponse() : base()
        {
        }
    }
}
