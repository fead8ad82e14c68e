/*
 * Subset of UserData returned as an ApiResponse, filled by copying fields from a user record.
 */
namespace PolarisApi
{
    public class UserResponse : ApiResponse
    {
        public int UserID;
        public string Username;

        public string Database;
        public string FirstName;
        public string LastName;
        public bool RouteRights;
        public bool RespondRights;

        /// <summary>
        /// Copies only these seven fields; Company, AdminRights, Settings, UAT and the other
        /// UserData members are left out. A null user throws NullReferenceException.
        /// </summary>
        public void Fill(UserData user)
        {
            UserID = user.UserID;
            Username = user.Username;
            Database = user.Database;
            FirstName = user.FirstName;
            LastName = user.LastName;
            RouteRights = user.RouteRights;
            RespondRights = user.RespondRights;
        }

        public UserResponse() : base()
        {
        }
    }
}
