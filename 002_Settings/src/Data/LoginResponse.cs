/*
 * Login result: authentication flag, token, database name, user ID, and route and respond
 * permissions.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class LoginResponse : ApiResponse
    {
        public bool Authenticated;
        public string Token;
        public string Database;
        /// <summary>
        /// Starts empty rather than null, so callers can add or read entries directly.
        /// </summary>
        public Dictionary<string, string> Endpoints = new Dictionary<string, string>();
        public int UserID;
        public string UAT;
        public bool CanRespond;
        public bool CanRoute;
        public LoginResponse() : base()
        {
        }
    }
}
