using Xunit;

namespace TelriLor.Tests
{
    [Collection("App")]
    public class LoginTests
    {
        [Fact]
        public void AUserWhoChoosesRoutesLogsInAndGetsTheTicketList()
        {
            using var app = new AppSession();
            string screen = app.ToTicketList();
            Assert.Contains("Tickets ===", screen);
            Assert.Contains("Row: MU", screen);
        }
    }
}
