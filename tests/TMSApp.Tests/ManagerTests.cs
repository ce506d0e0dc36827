/*
 * A supervisor submits yesterday's mass clock-in and clock-out for the Marina Office, then the
 * manager signs in to check that Approval and Movements show those times and that approving clears
 * them. Each test runs SubmitMassClockInOut first against the service it has just started. That
 * helper's app is closed before the manager's app opens.
 */
using System;
using Xunit;

namespace TMSApp.Tests
{
    /// <summary>The manager's jobs, Approval and Movements, on movements a supervisor submitted with Mass Clock In/Out.</summary>
    public class ManagerTests
    {
        /// <summary>
        /// Computed once when the class is first used, as the yyyy-MM-dd text that the date fields
        /// take and display.
        /// </summary>
        static readonly string Yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

        /// <summary>A supervisor clocks the Marina Office in at 08:00 and out at 17:30 yesterday.</summary>
        static void SubmitMassClockInOut()
        {
            using (var app = ClockingTests.SignedIn("DEMO"))
            {
                app.Type("tab Mass");
                app.Tap(app.Screen("Tan Ah Kow"), "Date:", Yesterday);
                var screen = app.Screen("Date: " + Yesterday);
                // The two 00:00 fields take 08:00 and then 17:30, and Set Time for All copies them
                // to the listed employees before the submission.
                app.Tap(screen, "Time: 00:00", "08:00");
                screen = app.Screen("Time: 08:00");
                app.Tap(screen, "Time: 00:00", "17:30");
                screen = app.Screen("Time: 17:30");
                app.Tap(screen, "Button: Set Time for All");
                app.Tap(app.Screen("Time: 17:30"), "Button: Submit");
                app.WaitFor("Clock In/Out Updated successfully");
            }
        }

        [Fact]
        public void ApprovalGroupsByWorkerShowsDetailsAndApprovesAll()
        {
            using (RunningProgram.StartService())
            {
                SubmitMassClockInOut();
                using (var app = ClockingTests.SignedIn("DEMO", "manager", "manager1"))
                {
                    var screen = app.Screen("Tan Ah Kow");
                    // Tan Ah Kow's row counts the clock-in and clock-out as 2 normal movements and
                    // pairs them as 9:30, from 08:00 to 17:30.
                    Assert.Contains("2 normal / 9:30 clocked time", screen);
                    // The same screen text is used for both taps. The details must then list the
                    // IN at 08:00 AM and the OUT at 05:30 PM.
                    app.Tap(screen, "Button: (row)");
                    app.Tap(screen, "Button: (row)");
                    screen = app.Screen("IN at 08:00 AM");
                    Assert.Contains("OUT at 05:30 PM", screen);
                    app.Tap(screen, "Button: Approve All");
                    app.WaitFor("Attendance has been approved.");
                    app.Type("OK");
                    // Once approved, Tan Ah Kow must be gone from the approval list.
                    Assert.DoesNotContain("Tan Ah Kow", app.Screen("Button: Approve All"));
                }
            }
        }

        [Fact]
        public void MovementsShowTheDayForAllSitesOrOneAndTheError()
        {
            using (var service = RunningProgram.StartService())
            {
                SubmitMassClockInOut();
                using (var app = ClockingTests.SignedIn("DEMO", "manager", "manager1"))
                {
                    app.Type("tab Movements");
                    app.Tap(app.Screen("Page: Movements"), "Date:", Yesterday);
                    // With All Locations, yesterday's clock-in shows. Jurong Warehouse hides Tan
                    // Ah Kow, and Marina Office brings back his 05:30 PM clock-out.
                    var screen = app.Screen("Tan Ah Kow at 08:00 AM");
                    app.Tap(screen, "Picker [Location]", "Jurong Warehouse");
                    Assert.DoesNotContain("Tan Ah Kow", app.Screen("Picker [Location]: Jurong Warehouse"));
                    app.Tap(screen, "Picker [Location]", "Marina Office");
                    app.Screen("Tan Ah Kow at 05:30 PM");
                    // Leaving the tab and coming back resets the page to All Locations and today's
                    // date, which has no movement for Tan Ah Kow. The loop refreshes until the
                    // page is no longer busy, so the asserts read the loaded list.
                    app.Type("tab Approval", "tab Movements");
                    screen = app.Screen("Picker [Location]: All Locations");
                    while (screen.Contains("(busy)"))
                        screen = app.Refresh("Picker [Location]: All Locations");
                    Assert.Contains("Date: " + DateTime.Today.ToString("yyyy-MM-dd"), screen);
                    Assert.DoesNotContain("Tan Ah Kow", screen);
                    // After the restart with new passwords, reloading yesterday must fail with the
                    // service's sign-in error.
                    using (RunningProgram.RestartServiceWithNewPasswords(service))
                    {
                        app.Tap(screen, "Date:", Yesterday);
                        app.WaitFor("Alert: Error ---" + Environment.NewLine + "Invalid username or password.");
                    }
                }
            }
        }
    }
}
