/*
 * Memberless class that does not derive from ApiResponse, so ApiResult cannot carry it.
 */
namespace PolarisApi
{
    public class TicketResponse
    {
        public TicketResponse()
        {
        }
    }
}
