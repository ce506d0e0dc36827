using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using OtpNet;
using Xunit;

namespace TMSApp.Tests
{
    /// <summary>Two-factor codes by e-mail, SMS and authenticator app, and single sign-on through ADFS and Azure AD.</summary>
    public class SignOnTests
    {
        static string Code(RunningProgram service) => Regex.Match(service.WaitFor("secs"), @"code (\d{6})").Groups[1].Value;

        [Fact]
        public void AnEmailedCodeExpiresCanBeSentAgainAndSignsIn()
        {
            using (var service = RunningProgram.StartService(data => data.Replace("name=\"Timerexpiry\" value=\"30\"", "name=\"Timerexpiry\" value=\"6\"")))
            using (var app = RunningProgram.StartApp())
            {
                SignInTests.SignIn(app, "MAIL", "supervisor", "super1");
                var first = Code(service);
                var screen = app.Screen("Button: Verify");
                app.Tap(screen, "Entry [OTP]", first == "111111" ? "222222" : "111111");
                app.Tap(screen, "Button: Verify");
                app.WaitFor("Invalid OTP");
                app.Type("OK");
                app.WaitFor("OTP has expired");
                app.Type("OK");
                screen = app.Screen("Button: Resend OTP");
                app.Tap(screen, "Button: Resend OTP");
                var second = Code(service);
                screen = app.Refresh("OTP sent to your registered Email address");
                app.Tap(screen, "Entry [OTP]", second);
                app.Tap(screen, "Button: Verify");
                app.Screen("Tabs: [Location]");
                Thread.Sleep(7000);
                Assert.DoesNotContain("OTP has expired", app.Unseen);
            }
        }

        [Fact]
        public void CancelReturnsFromAnSmsCodeToTheFirstStep()
        {
            using (var service = RunningProgram.StartService())
            using (var app = RunningProgram.StartApp())
            {
                SignInTests.SignIn(app, "SMS", "supervisor", "super1");
                Assert.Contains("SMS to +65 8000 0002", service.WaitFor("secs"));
                var screen = app.Refresh("OTP sent to your registered mobile number");
                app.Tap(screen, "Button: Cancel");
                app.Screen("Button: Sign In");
            }
        }

        [Fact]
        public void AnAuthenticatorCodeOfTheUsersKeySignsIn()
        {
            using (RunningProgram.StartService())
            using (var app = RunningProgram.StartApp())
            {
                SignInTests.SignIn(app, "TOTP", "supervisor", "super1");
                var screen = app.Screen("Button: Verify");
                var totp = new Totp(Encoding.UTF8.GetBytes("SUPERVISOR" + "SAMKEY2026"));
                if (totp.RemainingSeconds() < 5)
                    Thread.Sleep(totp.RemainingSeconds() * 1000 + 500);
                app.Tap(screen, "Entry [OTP]", totp.ComputeTotp());
                app.Tap(screen, "Button: Verify");
                app.Screen("Tabs: [Location]");
            }
        }

        [Fact]
        public void AdfsSignsInAsTheAccountOfItsPage()
        {
            using (RunningProgram.StartService())
            using (var app = RunningProgram.StartApp())
            {
                app.Screen("Sign In");
                app.Type("2 ADFS", "5");
                var screen = app.Screen("ADFSLogin.aspx (loaded)");
                app.Tap(screen, "Button: Continue");
                app.Screen("Tabs: [Location] | Clock In | Mass Clock In/Out");
            }
        }

        [Fact]
        public void AzureAdSignsInAsTheProfilesUserUnlessDisabledOrFailed()
        {
            using (RunningProgram.StartService(data => data.Replace("</tms>", "<customer id=\"FAILAZURE\" auth=\"AzureAD\"><sso ADFS_SSO_ENABLED=\"Y\" AZURE_APPID=\"a\" AZURE_TENANT_URL=\"https://login.example/a\" AZURE_RETURN_URL=\"\" /></customer></tms>")))
            using (var app = RunningProgram.StartApp())
            {
                app.Screen("Sign In");
                app.Type("2 FAILAZURE", "3 supervisor", "5");
                app.WaitFor("Azure AD sign-in did not complete.");
                app.Type("OK");
                app.Tap(app.Screen("Button: Sign In"), "Entry [Customer ID]", "NOAZURE");
                app.Tap(app.Screen("Entry [Customer ID]: NOAZURE"), "Button: Sign In");
                app.WaitFor("Not Configure Azure AD for this Customer ID");
                app.Type("OK");
                app.Tap(app.Screen("Button: Sign In"), "Entry [Customer ID]", "AZURE");
                app.Tap(app.Screen("Entry [Customer ID]: AZURE"), "Button: Sign In");
                app.Screen("Tabs: [Approval] | Movements | Settings");
            }
        }
    }
}
