/*
 * Drives the running app through a supervisor's and a worker's clocking jobs against a started
 * service, reading each screen as text and acting on it by its labels. Each test starts the
 * service, signs in through SignedIn, then alternates Screen with Tap and Type. Screen is given
 * text the next screen must show and returns that screen as a string. Tap and Type then act on
 * that screen. Where a test expects a refusal from the service, it keeps the current screen and
 * restarts the service with new passwords, so the session's next request is refused.
 */
using System;
using Xunit;

namespace TMSApp.Tests
{
    /// <summary>The supervisor's and worker's jobs: Location, Clock In with scan and photo, Mass Clock In/Out, History, Settings.</summary>
    public class ClockingTests
    {
        /// <summary>
        /// ManagerTests also uses this, signing in other roles through the user and password
        /// arguments; the defaults are the supervisor account. Waiting for a screen showing "Tabs:"
        /// makes sure sign-in has finished and the tabbed page is up before the caller types or
        /// taps.
        /// </summary>
        internal static RunningProgram SignedIn(string customer, string user = "supervisor", string password = "super1")
        {
            var app = RunningProgram.StartApp();
            SignInTests.SignIn(app, customer, user, password);
            app.Screen("Tabs:");
            return app;
        }

        [Fact]
        public void LocationChoosesTheNearestSiteAndWarnsWhenAChosenSiteIsOutOfRange()
        {
            using (RunningProgram.StartService())
            using (var app = SignedIn("DEMO"))
            {
                // For DEMO the Location picker starts on Marina Office; the gps command moves the
                // position so the picker switches to Jurong Warehouse, the nearest site. Pinning
                // Marina Office afterwards must raise the out-of-range warning for the chosen
                // site, not for the nearest one.
                app.Screen("Picker [Location]: Marina Office");
                app.Type("gps 1.3330 103.7437");
                app.Tap(app.Screen("Picker [Location]: Jurong Warehouse"), "Pin: Marina Office");
                var shown = app.WaitFor("You are outside the range of selected region Marina Office");
                Assert.DoesNotContain("selected region Jurong Warehouse", shown);
            }
        }

        [Fact]
        public void WithoutGeofenceChoosingASiteOpensClockIn()
        {
            using (RunningProgram.StartService())
            using (var app = SignedIn("SCAN"))
            {
                // For SCAN, signing in lands on the Clock In tab, and picking a site on the
                // Location tab brings Clock In back to the front without a range warning.
                app.Screen("[Clock In]");
                app.Type("tab Location");
                app.Tap(app.Screen("[Location]"), "Picker [Location]", "Jurong Warehouse");
                app.Screen("Tabs: Location | [Clock In]");
            }
        }

        [Fact]
        public void ClockingInMakesTheNextChoiceAClockOutAndAFailedSubmissionIsShown()
        {
            // The service handle is kept so it can be restarted with new passwords later in the
            // test.
            using (var service = RunningProgram.StartService())
            using (var app = SignedIn("DEMO"))
            {
                app.Type("tab Clock");
                // A search with no match must show the empty-list text before a real name is
                // tried.
                app.Tap(app.Screen("[Clock In]"), "Entry [NRIC or Name]", "zzz");
                app.Tap(app.Screen("No employees found."), "Entry [NRIC or Name]", "Tan");
                app.Tap(app.Screen("Button: Tan Ah Kow"), "Button: Tan Ah Kow");
                app.Tap(app.Screen("Button: Location (Marina Office)"), "Button: Take Photo");
                app.WaitFor("Attendance Submitted");
                app.Type("OK");
                // After the first submission the same employee comes back as a clock-out, with a
                // worked time of 0 hours 0 minutes since both happen moments apart.
                app.Tap(app.Screen("Entry [NRIC or Name]"), "Entry [NRIC or Name]", "Tan");
                app.Tap(app.Screen("Button: Tan Ah Kow"), "Button: Tan Ah Kow");
                var screen = app.Screen("Clocking Out Employee (0 hours 0 minutes)");
                // The screen captured before the restart is tapped inside it, so the photo
                // submission reaches a service that no longer accepts the session's password, and
                // the failure alert must appear.
                using (RunningProgram.RestartServiceWithNewPasswords(service))
                {
                    app.Tap(screen, "Button: Take Photo");
                    app.WaitFor("Failed to submit information. Please try again.");
                }
            }
        }

        [Fact]
        public void AWorkerClocksHimselfAndHistoryShowsTheDayChosenOrTheError()
        {
            using (var service = RunningProgram.StartService())
            using (var app = SignedIn("DEMO", "worker", "worker1"))
            {
                app.Type("tab Clock");
                // Signed in as a worker, the Clock In page shows his own name with a Submit
                // Attendance button.
                app.Tap(app.Screen("Wendy Worker"), "Button: Submit Attendance");
                app.WaitFor("Attendance Submitted");
                app.Type("OK", "tab History");
                var screen = app.Screen("Wendy Worker at");
                // Choosing yesterday must drop today's entry from History. Choosing today again
                // after the restart must end in the service's sign-in error rather than the list.
                app.Tap(screen, "Date:", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
                screen = app.Screen("Date: " + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
                Assert.DoesNotContain("Wendy Worker at", screen);
                using (RunningProgram.RestartServiceWithNewPasswords(service))
                {
                    app.Tap(screen, "Date:", DateTime.Today.ToString("yyyy-MM-dd"));
                    app.WaitFor("Alert: Error ---" + Environment.NewLine + "Invalid username or password.");
                }
            }
        }

        [Fact]
        public void AScannedCodeChoosesItsEmployeeATypedNameListsAndAHiddenScannerStillSubmits()
        {
            // The GlobalGeofence setting element is cut from the service's data before it starts,
            // so this run lacks the value N that the plain SCAN run has.
            using (RunningProgram.StartService(data => data.Replace("<setting name=\"GlobalGeofence\" value=\"N\" />", "")))
            using (var app = SignedIn("SCAN"))
            {
                app.Type("tab Clock");
                app.Tap(app.Screen("Button: Click Here to Scan"), "Button: Click Here to Scan");
                // An unknown code must report that no employee was found. A known code selects
                // that employee at once and shows his site on the Location button.
                app.Tap(app.Screen("Camera (scanning"), "Camera", "E999");
                app.WaitFor("Failed to find employee");
                app.Type("OK");
                app.Tap(app.Screen("Camera (scanning"), "Camera", "E004");
                app.Tap(app.Screen("Button: Location (Marina Office)"), "Button: Tan Ah Kow");
                // A typed name lists matches but shows no Location button until one is picked.
                app.Tap(app.Screen("Entry [NRIC or Name]"), "Entry [NRIC or Name]", "Tan");
                var screen = app.Screen("Button: Tan Ah Kow");
                Assert.DoesNotContain("Button: Location", screen);
                app.Tap(screen, "Button: Click Here to Scan");
                // Hiding the scanner must leave the listed employee selectable and the photo
                // submission working.
                app.Tap(app.Screen("Button: Hide Scan"), "Button: Hide Scan");
                app.Tap(app.Screen("Button: Click Here to Scan"), "Button: Tan Ah Kow");
                app.Tap(app.Screen("Button: Take Photo"), "Button: Take Photo");
                app.WaitFor("Attendance Submitted");
            }
        }

        [Fact]
        public void ThePhotoGoesWithTheAttendance()
        {
            using (RunningProgram.StartService())
            using (var app = SignedIn("SCAN"))
            {
                // After submitting with a photo, the History tab must show a Photo entry for the
                // attendance.
                app.Tap(app.Screen("Entry [NRIC or Name]"), "Entry [NRIC or Name]", "Tan");
                app.Tap(app.Screen("Button: Tan Ah Kow"), "Button: Tan Ah Kow");
                app.Tap(app.Screen("Button: Take Photo"), "Button: Take Photo");
                app.WaitFor("Attendance Submitted");
                app.Type("OK", "tab History");
                app.Screen("Photo");
            }
        }

        [Fact]
        public void MassClockInOutChecksEachEmployeeThenStoresTheTimes()
        {
            using (RunningProgram.StartService())
            using (var app = SignedIn("DEMO"))
            {
                app.Type("tab Mass");
                var screen = app.Screen("Tan Ah Kow");
                // Submitting before any times are entered must name Mary Manager as missing a
                // clock time or remark.
                app.Tap(screen, "Button: Submit");
                app.WaitFor("Please Enter Clock In/Out (or) Remarks for Mary Manager");
                app.Type("OK");
                // The below argument picks the row whose empty time field is set, here Mary
                // Manager's, to 07:00.
                app.Tap(app.Screen("Tan Ah Kow"), "Time: __:__", "07:00", below: "Mary Manager");
                screen = app.Screen("Time: 07:00");
                // One 00:00 field is set to 17:00 while the other stays at 00:00, so Set Time for
                // All must be refused with the Timeout-before-TimeIn alert and is then cancelled.
                app.Tap(screen, "Time: 00:00", "17:00");
                screen = app.Screen("Time: 17:00");
                app.Tap(screen, "Button: Set Time for All");
                app.WaitFor("Timeout is earlier than TimeIn");
                app.Type("Cancel");
                screen = app.Screen("Tan Ah Kow");
                // With the other field at 20:00, Set Time for All goes through. Mary's row is then
                // raised to 21:00, and History shows each employee at the submitted time in
                // 12-hour form.
                app.Tap(screen, "Time: 00:00", "20:00");
                app.Tap(screen, "Button: Set Time for All");
                app.Tap(app.Screen("Time: 20:00"), "Time: 20:00", "21:00", below: "Mary Manager");
                app.Tap(app.Screen("Time: 21:00"), "Button: Submit");
                app.WaitFor("Clock In/Out Updated successfully");
                app.Type("OK", "tab History");
                Assert.Contains("Tan Ah Kow at 08:00 PM", app.Screen("Mary Manager at 09:00 PM"));
            }
        }

        [Fact]
        public void SettingsAreKeptAndLogOutsReturnToSignIn()
        {
            using (RunningProgram.StartService())
            {
                // The data folder is kept so a second app instance can start on the same stored
                // data and the saved switches can be checked.
                string folder;
                using (var app = SignedIn("DEMO"))
                {
                    folder = app.DataFolder;
                    app.Type("tab Settings");
                    app.Tap(app.Screen("Switch Remember User: on"), "Switch Remember User");
                    app.Tap(app.Screen("Switch Remember User: off"), "Switch Logout after clock in");
                    app.Screen("Switch Logout after clock in: on");
                }
                // Started from that folder, the app reaches Settings without signing in again.
                // Both switches must be as they were left, with geofencing fixed on.
                using (var app = RunningProgram.StartApp(folder))
                {
                    app.Type("tab Settings");
                    var screen = app.Screen("Switch Logout after clock in: on");
                    Assert.Contains("Switch Remember User: off", screen);
                    Assert.Contains("Switch Enable Geofencing: on (fixed)", screen);
                    app.Tap(screen, "Button: Log out");
                    // Log out returns to Sign In with the Customer ID kept but the Username empty,
                    // matching Remember User being off.
                    screen = app.Screen("Button: Sign In");
                    Assert.Contains("Entry [Customer ID]: DEMO", screen);
                    Assert.Contains("Entry [Username]: " + Environment.NewLine, screen);
                    // These inputs sign back in as the supervisor, as the wait for "Tabs:"
                    // confirms.
                    app.Type("3 supervisor", "4 super1", "5");
                    app.Screen("Tabs:");
                    app.Type("tab Clock");
                    // With Logout after clock in on, a successful clock-in must send the app back
                    // to Sign In once the alert is dismissed.
                    app.Tap(app.Screen("[Clock In]"), "Entry [NRIC or Name]", "Tan");
                    app.Tap(app.Screen("Button: Tan Ah Kow"), "Button: Tan Ah Kow");
                    app.Tap(app.Screen("Button: Take Photo"), "Button: Take Photo");
                    app.WaitFor("Attendance Submitted");
                    app.Type("OK");
                    app.Screen("Button: Sign In");
                }
            }
        }
    }
}
