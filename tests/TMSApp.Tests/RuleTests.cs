/*
 * Checks the app's rules directly in this test process: which movement comes next, how a chosen
 * time is raised, how the approval grid groups and describes movements, and the distance formula.
 * Serve installs a fake service that answers only approval queries, plus a fresh Application
 * holding a manager's credentials. Each test that builds a view model or grid calls Serve first.
 * Movement builds rows with defaults the assertions depend on, and Texts flattens a grid's labels
 * into a list for the checks.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.Helpers;
using TMSApp.ViewModels;
using Xamarin.Forms;
using Xunit;

namespace TMSApp.Tests
{
    /// <summary>The rules the jobs rest on, run in this process against a service that answers from a list of movements.</summary>
    public class RuleTests
    {
        static readonly MovementData[] NoMovements = new MovementData[0];

        /// <summary>
        /// Runs once before the first test. TMSAPP_DATA is set to a temp path ending in a new Guid,
        /// so this run's folder name is its own. Forms is then initialised with a bare Activity
        /// before any Xamarin.Forms object is created.
        /// </summary>
        static RuleTests()
        {
            Environment.SetEnvironmentVariable("TMSAPP_DATA", Path.Combine(Path.GetTempPath(), "tmsapp-rules-" + Guid.NewGuid().ToString("N")));
            Forms.Init(new Android.App.Activity(), null);
        }

        static void Serve(params MovementData[] movements)
        {
            // Replaces the shared static service and the Application on every call, so each test
            // starts from its own movements and properties. The stored username is manager and the
            // password an empty byte array.
            App.ServiceManager = new ServiceManager(new Movements(movements));
            Application.Current = new Application();
            Application.Current.Properties["username"] = "manager";
            Application.Current.Properties["password"] = new byte[0];
        }

        /// <summary>
        /// A supervisor of 0 makes supervisorId fall back to the worker, while supervisorName still
        /// reads Supervisor 0. actualTime defaults to the clock time, so only rows given a
        /// different actual time differ there. Every row has clat 1 and is at Marina Office.
        /// </summary>
        static MovementData Movement(int worker, MovementTypeEnum type, DateTime clock, DateTime? actual = null, float meters = 0, int supervisor = 0) => new MovementData
        {
            workerId = worker, workerName = "Worker " + worker, supervisorId = supervisor == 0 ? worker : supervisor, supervisorName = "Supervisor " + supervisor,
            movementType = type, clockTime = clock, actualTime = actual ?? clock, distanceInMeters = meters, clat = 1, locationName = "Marina Office"
        };

        /// <summary>
        /// Walks nested layouts depth first and collects the texts of Labels in child order; other
        /// views add nothing.
        /// </summary>
        static string[] Texts(Layout<View> view) => view.Children.SelectMany(c => c is Layout<View> inner ? Texts(inner) : c is Label label ? new[] { label.Text } : new string[0]).ToArray();

        /// <summary>
        /// A ClockIn today gives ClockOut next, a ClockIn from yesterday still gives ClockIn, and a
        /// ClockOut gives ClockIn.
        /// </summary>
        [Theory]
        [InlineData(MovementTypeEnum.ClockIn, 0, MovementTypeEnum.ClockOut)]
        [InlineData(MovementTypeEnum.ClockIn, -1, MovementTypeEnum.ClockIn)]
        [InlineData(MovementTypeEnum.ClockOut, 0, MovementTypeEnum.ClockIn)]
        public void TheNextMovementFollowsTheLastOne(MovementTypeEnum last, int daysAgo, MovementTypeEnum next)
        {
            Serve();
            var model = new MovementViewModel(null) { Time = DateTime.Now.TimeOfDay };
            model.Worker = new UserData { lastMovementType = last, lastMovementTime = DateTime.Today.AddDays(daysAgo) };
            // The expected type is read from movementType after Worker is assigned, with Time
            // already set to now.
            Assert.Equal(next, model.movementType);
        }

        [Fact]
        public void ATimeBeforeTheLastMovementIsMovedUpToIt()
        {
            Serve();
            // The last movement is at 00:30 today. A chosen time of 00:00 is earlier, so the model
            // must raise Time to 00:30.
            var last = DateTime.SpecifyKind(DateTime.Today.AddMinutes(30), DateTimeKind.Local);
            var model = new MovementViewModel(null) { Time = TimeSpan.Zero };
            model.Worker = new UserData { lastMovementType = MovementTypeEnum.ClockOut, lastMovementTime = last };
            Assert.Equal(last.TimeOfDay, model.Time);
        }

        [Fact]
        public void ApprovalKeepsTheRangeAndGivesAWorkerOneRowWithCountsAndPairedTime()
        {
            // Worker 1, two days ago, has a ClockIn at 08:00, a ClockIn entered at 08:10 with
            // actual time 08:00 (modified), and a ClockOut at 12:00 taken 500 meters away (far).
            // These must collapse into one row reading 4:00, from 08:00 to 12:00. Worker 2's lone
            // ClockOut is normal but pairs with nothing, so it reads 0:00. Worker 3's movement
            // falls the day before the range and must not appear.
            var day = DateTime.Today.AddDays(-2);
            Serve(
                Movement(1, MovementTypeEnum.ClockIn, day.AddHours(8)),
                Movement(1, MovementTypeEnum.ClockIn, day.AddHours(8).AddMinutes(10), day.AddHours(8)),
                Movement(1, MovementTypeEnum.ClockOut, day.AddHours(12), meters: 500),
                Movement(2, MovementTypeEnum.ClockOut, day.AddHours(9)),
                Movement(3, MovementTypeEnum.ClockIn, day.AddDays(-1)));
            // StartDate and EndDate are the same day, so the range is that one day.
            var grid = new EmployeesView { StartDate = day, EndDate = day };
            var texts = Texts(grid);
            Assert.Equal(1, texts.Count(t => t == "Worker 1"));
            Assert.Contains("1 normal, 1 modified time, 1 far from location" + Environment.NewLine + "4:00 clocked time", texts);
            Assert.Contains("1 normal" + Environment.NewLine + "0:00 clocked time", texts);
            Assert.DoesNotContain("Worker 3", texts);
        }

        [Fact]
        public void ARowsDetailsSayWhatIsOdd()
        {
            Serve();
            var now = DateTime.Now;
            var grid = new EmployeesView();
            // Rows are given straight to BindData here rather than loaded through a date range.
            grid.BindData(new[]
            {
                Movement(1, MovementTypeEnum.ClockIn, now, meters: 500, supervisor: 2),
                Movement(1, MovementTypeEnum.ClockOut, now, meters: 12000),
                Movement(1, MovementTypeEnum.ClockOut, now.AddMinutes(10), now)
            }, new ActivityIndicator());
            var texts = Texts(grid);
            // A supervisor other than the worker is named, 500 is shown in meters and 12000 in
            // kilometres, and a clock time 10 minutes after the actual time shows the actual time.
            // Both ClockOut rows are labelled OUT.
            Assert.Contains("Supervisor: Supervisor 2", texts);
            Assert.Contains("Submitted 500 meters away.", texts);
            Assert.Contains("Submitted 12 km away.", texts);
            Assert.Contains("Actual time: " + now.ToString("hh:mm tt"), texts);
            Assert.Equal(2, texts.Count(t => t == "OUT"));
        }

        [Fact]
        public void DistancesAreGreatCircleKilometresWithLongitudeFirst()
        {
            // Arguments go longitude, latitude, longitude, latitude. One degree of latitude gives
            // 111.19 km. One degree of longitude at latitude 1 gives 111.18 km, slightly less
            // because meridians converge away from the equator. Both are checked to 2 decimal
            // places.
            Assert.Equal(111.19, LocationPage.DistanceBetweenPlaces(103.85, 1, 103.85, 2), 2);
            Assert.Equal(111.18, LocationPage.DistanceBetweenPlaces(103, 1, 104, 1), 2);
        }

        /// <summary>A service whose only answers are the movements awaiting approval and the proxy its pages subscribe to.</summary>
        class Movements : ISoapService
        {
            readonly MovementData[] movements;
            /// <summary>
            /// One proxy per fake, and every GetTMSAppWebService call returns it.
            /// </summary>
            readonly TMSAppWebService proxy = new TMSAppWebService();

            public Movements(MovementData[] movements)
            {
                this.movements = movements;
            }

            /// <summary>
            /// Returns the same rows whatever the user, password or page asked for.
            /// </summary>
            public MovementData[] GetMovementDataForApproval(string username, byte[] passwordHashed, int currentPage, bool currentPageSpecified) => movements;
            public TMSAppWebService GetTMSAppWebService() => proxy;

            /// <summary>
            /// Every member from here on throws NotSupportedException, so a rule test that reaches
            /// any other service call fails with that exception.
            /// </summary>
            public Task<MovementData[]> GetMovementDataForTodayAsync(string UserName, byte[] PasswordHash) => throw new NotSupportedException();
            public Task<MovementData[]> GetMovementDataForDay(string username, byte[] passwordHashed, DateTime Day, bool DaySpecified, int LocationId, bool LocSpecified) => throw new NotSupportedException();
            public Task<DataSet> GetServiceURL(string CustomerID) => throw new NotSupportedException();
            public Task<string> GetAppVersions(string ConfigName) => throw new NotSupportedException();
            public byte[] IsValidUser(string Username, string Password) => throw new NotSupportedException();
            public byte[] SetUserDetails(string Username) => throw new NotSupportedException();
            public void SetTMSAppWebService(string BaseURL) => throw new NotSupportedException();
            public void SubmitMovementAsync(string username, byte[] passwordHashed, DateTime time, bool timeSpecified, DateTime actualTime, bool actualTimeSpecified, int locationId, bool locationIdSpecified, decimal clat, bool clatSpecified, decimal clong, bool clongSpecified, string comment, int workerId, bool workerIdSpecified, byte[] photo, MovementTypeEnum movementType, bool movementTypeSpecified, object userState) => throw new NotSupportedException();
            public byte[] GetPhoto(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified) => throw new NotSupportedException();
            public void ApproveMovement(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified, string comment) => throw new NotSupportedException();
            public void GetWorkersFilteredAsync(string username, byte[] passwordHashed, string nameOrNRIC, int maxResults, bool maxResultsSpecified, int locationId) => throw new NotSupportedException();
            public MovementData[] GetMovementDataForToday(string username, byte[] passwordHashed) => throw new NotSupportedException();
            public LocationData[] GetLocations() => throw new NotSupportedException();
            public LocationData[] GetUserLocations(string Username) => throw new NotSupportedException();
            public RemarksList[] GetRemarks(string Username) => throw new NotSupportedException();
            public Task<EmployeesForLocationList[]> GetEmployeesForLocations(string UserName, int LocationId, DateTime ClockDate, bool ClockDateSpecified) => throw new NotSupportedException();
            public void AddUpdateMassClockinOut(EmployeesForLocationList[] MassClockInOut, DateTime ClockDate, ref string ErrorMsg, string Username, out bool Result, out bool Specified) => throw new NotSupportedException();
            public void IsManager(string username, byte[] passwordHashed, out bool IsManagerResult, out bool IsManagerResultSpecified) => throw new NotSupportedException();
            public void IsWorker(string username, byte[] passwordHashed, out bool IsWorkerResult, out bool IsWorkerResultSpecified) => throw new NotSupportedException();
            public void GetAllMovementDataForDayAsync(string username, byte[] passwordHashed, DateTime day, bool daySpecified, int locationId, bool locationIdSpecified) => throw new NotSupportedException();
            public string GetConfigValue(string configName) => throw new NotSupportedException();
            public string GetConfigValueModule(string configName, string ModuleName) => throw new NotSupportedException();
            public void CheckTwoFAByUser(string UserId, ref string GoogleAuthkey, out bool IsCheckTwoFAByUser, out bool IsCheckTwoFAByUserSpecified) => throw new NotSupportedException();
            public void SendOTPTwoFAEmail(string OTP, string UserId, string timerexpiry, ref string ErrorMsg, string Routine, out bool IsCheckOTPTwoFAEmail, out bool IsCheckOTPTwoFAEmailSpecified) => throw new NotSupportedException();
            public DataSet GetADFS_SSOParameters() => throw new NotSupportedException();
        }
    }
}
