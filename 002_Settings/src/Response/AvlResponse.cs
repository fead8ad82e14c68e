/*
 * Position report for one locator: coordinates, speed and bearing, returned as an ApiResponse.
 */
namespace PolarisApi
{
    public class AvlResponse : ApiResponse
    {
        public string Locator;
        public double Latitude;
        public double Longitude;
        public double Speed;
        public double Bearing;

        public AvlResponse() : base()
        {
        }
    }
}
