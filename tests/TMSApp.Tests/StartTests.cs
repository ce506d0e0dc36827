using Xunit;

namespace TMSApp.Tests
{
    public class StartTests
    {
        [Fact]
        public void SignInPageShowsAndABlankCustomerIdIsRefused()
        {
            using (var app = RunningProgram.StartApp())
            {
                var screen = app.Screen("Sign In");
                Assert.Contains("Entry [Customer ID]", screen);
                Assert.Contains("Entry [Username]", screen);
                Assert.Contains("Entry [Password]", screen);
                app.Type("5");
                app.WaitFor("Customer ID cannot be blank");
            }
        }
    }
}
