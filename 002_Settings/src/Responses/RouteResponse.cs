/*
 * Route assignment state: an Assigned flag plus current and full route name lists, both starting
 * empty.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class RouteResponse : ApiResponse
    {
        public bool Assigned;
        public List<string> CurrentRoutes = new List<string>();
        public List<string> Routes = new List<string>();

        public RouteResponse() : base()
        {
        }
    }
}
