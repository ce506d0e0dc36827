using Xunit;

namespace TMSApp.Tests
{
    /// <summary>Start, sign-in with a password, its errors, the tabs by role and staying signed in, against the service stand-in.</summary>
    public class SignInTests
    {
        internal static void SignIn(RunningProgram app, string customer, string user, string password)
        {
            app.Screen("Sign In");
            app.Type("2 " + customer, "3 " + user, "4 " + password, "5");
        }

        [Theory]
        [InlineData("supervisor", "super1", "Tabs: [Location] | Clock In | Mass Clock In/Out | History | Settings")]
        [InlineData("worker", "worker1", "Tabs: [Location] | Clock In | History | Settings")]
        [InlineData("manager", "manager1", "Tabs: [Approval] | Movements | Settings")]
        public void SigningInOpensTheTabsOfTheUsersRole(string user, string password, string tabs)
        {
            using (RunningProgram.StartService())
            using (var app = RunningProgram.StartApp())
            {
                SignIn(app, "DEMO", user, password);
                app.Screen(tabs);
            }
        }

        [Fact]
        public void SignInErrorsAreShown()
        {
            using (RunningProgram.StartService())
            using (var app = RunningProgram.StartApp())
            {
                SignIn(app, "DEMO", "supervisor", "wrong");
                app.WaitFor("Login Failed");
                app.Type("OK");
                app.Screen("Button: Sign In");
                app.Type("4 ", "5");
                app.WaitFor("Password cannot be empty");
                app.Type("OK");
                app.Screen("Button: Sign In");
                app.Type("2 NOPE", "4 super1", "5");
                app.WaitFor("No such Customer ID exists! Please approach HR to obtain the Customer ID");
            }
        }

        [Fact]
        public void WithoutTheServiceTheSignInSaysNoConnection()
        {
            using (var app = RunningProgram.StartApp())
            {
                SignIn(app, "DEMO", "supervisor", "super1");
                app.WaitFor("No internet connection");
            }
        }

        [Fact]
        public void ANewerVersionAtTheDirectoryOpensTheStore()
        {
            using (RunningProgram.StartService(data => data.Replace("TimeClockAversion=\"1\"", "TimeClockAversion=\"2\"")))
            using (var app = RunningProgram.StartApp())
            {
                app.WaitFor("Updates are available. Please update from Play store.");
                app.Type("Ok");
                app.WaitFor("Opened https://play.google.com/store/apps/details?id=");
            }
        }

        [Fact]
        public void ARestartKeepsTheSignInUntilTheServiceFails()
        {
            string folder;
            using (RunningProgram.StartService())
            {
                using (var app = RunningProgram.StartApp())
                {
                    SignIn(app, "DEMO", "worker", "worker1");
                    app.Screen("Tabs: [Location]");
                    folder = app.DataFolder;
                }
                using (var app = RunningProgram.StartApp(folder))
                    app.Screen("Tabs: [Location]");
            }
            using (var app = RunningProgram.StartApp(folder))
            {
                var screen = app.Screen("Sign In");
                Assert.Contains("Entry [Customer ID]: DEMO", screen);
                Assert.Contains("Entry [Username]: ", screen);
                Assert.DoesNotContain("Entry [Username]: worker", screen);
            }
        }
    }
}
