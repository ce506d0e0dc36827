using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TMSApp.Droid.TMSAppWebService;

namespace TMSApp.Service
{
    /// <summary>The customer directory: where each customer's services are and how its users sign in.</summary>
    public class Directory
    {
        readonly Data data;
        readonly string prefix;

        public Directory(Data data, string prefix)
        {
            this.data = data;
            this.prefix = prefix.TrimEnd('/');
        }

        public DataSet GetUserURLS(string customerID)
        {
            var table = new DataTable("URLs");
            table.Columns.Add("TMSAPP_WS_URL");
            table.Columns.Add("Mobile_WS_URL");
            table.Columns.Add("AUTH_METHOD");
            var customer = data.Customers.FirstOrDefault(c => c.Id.Equals((customerID ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (customer != null)
                table.Rows.Add(prefix + "/" + customer.Id, prefix + "/" + customer.Id, customer.AuthMethod);
            var set = new DataSet("URLs");
            set.Tables.Add(table);
            return set;
        }

        public string GetMobileVersions(string configName) => data.Versions.TryGetValue(configName, out var version) ? version : "";
    }

    /// <summary>One customer's TMS web service; calls that take a user name and password hash check the pair.</summary>
    public class TmsService
    {
        readonly Data data;
        readonly Customer customer;

        public TmsService(Data data, Customer customer)
        {
            this.data = data;
            this.customer = customer;
        }

        Employee Find(string username) => data.Employees.FirstOrDefault(e => e.User != null && e.User.Equals(username?.Trim(), StringComparison.OrdinalIgnoreCase));

        Employee User(string username) => Find(username) ?? throw new ArgumentException("Unknown user " + username);

        Employee Check(string username, byte[] passwordHashed)
        {
            var user = User(username);
            if (passwordHashed == null || !passwordHashed.SequenceEqual(user.PasswordHash))
                throw new UnauthorizedAccessException("Invalid username or password.");
            return user;
        }

        public byte[] IsValidUser(string username, string password)
        {
            var user = Find(username);
            return user != null && user.Password == password ? user.PasswordHash : null;
        }

        public byte[] SetUserDetails(string username) => User(username).PasswordHash;

        public bool IsManager(string username, byte[] passwordHashed) => Check(username, passwordHashed).Role == "manager";

        public bool IsWorker(string username, byte[] passwordHashed) => Check(username, passwordHashed).Role == "worker";

        public string GetConfigValue(string configName) => GetConfigValueModule(configName, "");

        public string GetConfigValueModule(string configName, string moduleName) =>
            customer.Settings.TryGetValue((moduleName + "/" + configName).ToLowerInvariant(), out var value) ? value : null;

        public LocationData[] GetLocations() => data.Sites.ToArray();

        public LocationData[] GetUserLocations(string username)
        {
            var sites = User(username).Sites;
            return data.Sites.Where(s => sites.Contains(s.id)).ToArray();
        }

        public RemarksList[] GetRemarks(string username) => data.Remarks.ToArray();

        /// <summary>Employees whose name, NRIC, code or user name holds the text, at the site or at any when it is 0.</summary>
        public UserData[] GetWorkersFiltered(string username, byte[] passwordHashed, string nameOrNRIC, int maxResults, bool maxResultsSpecified, bool includeLastMovement, int locationId)
        {
            Check(username, passwordHashed);
            var text = (nameOrNRIC ?? "").Trim();
            return data.Employees
                .Where(e => new[] { e.Name, e.Nric, e.Code, e.User }.Any(f => f != null && f.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                .Where(e => locationId == 0 || e.Sites.Contains(locationId))
                .Take(maxResultsSpecified ? maxResults : int.MaxValue)
                .Select(e =>
                {
                    var worker = new UserData { id = e.Id, name = e.Name };
                    var last = data.Movements.Where(m => m.WorkerId == e.Id).OrderBy(m => m.ClockTime).LastOrDefault();
                    if (includeLastMovement && last != null)
                    {
                        worker.lastMovementTime = last.ClockTime;
                        worker.lastMovementType = last.Type;
                    }
                    return worker;
                }).ToArray();
        }

        /// <summary>Stores the movement with its distance from the site.</summary>
        public bool SubmitMovement(string username, byte[] passwordHashed, DateTime time, DateTime actualTime, int locationId, decimal clat, decimal clong, string comment, int workerId, byte[] photo, MovementTypeEnum movementType)
        {
            var supervisor = Check(username, passwordHashed);
            var site = data.Sites.FirstOrDefault(s => s.id == locationId);
            if (site == null || !data.Employees.Any(e => e.Id == workerId))
                return false;
            Add(new Movement
            {
                ClockTime = time.ToLocalTime(), ActualTime = actualTime.ToLocalTime(), LocationId = locationId, Clat = clat, Clong = clong, Comment = comment,
                WorkerId = workerId, SupervisorId = supervisor.Id, Photo = photo, Type = movementType,
                DistanceInMeters = (float)(Distance((double)clat, (double)clong, (double)site.clat, (double)site.clong) * 1000)
            });
            return true;
        }

        void Add(Movement movement)
        {
            lock (data)
            {
                movement.Id = data.Movements.Count == 0 ? 1 : data.Movements.Max(m => m.Id) + 1;
                data.Movements.Add(movement);
            }
        }

        /// <summary>Great-circle distance in km.</summary>
        static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double radians(double x) => x * Math.PI / 180;
            var a = Math.Pow(Math.Sin(radians(lat2 - lat1) / 2), 2) + Math.Cos(radians(lat1)) * Math.Cos(radians(lat2)) * Math.Pow(Math.Sin(radians(lon2 - lon1) / 2), 2);
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        MovementData Describe(Movement m, bool withPhoto) => new MovementData
        {
            id = m.Id, clockTime = m.ClockTime, actualTime = m.ActualTime, workerId = m.WorkerId, supervisorId = m.SupervisorId,
            workerName = data.Employees.First(e => e.Id == m.WorkerId).Name, supervisorName = data.Employees.First(e => e.Id == m.SupervisorId).Name,
            locationName = data.Sites.First(s => s.id == m.LocationId).name, distanceInMeters = m.DistanceInMeters, clat = m.Clat,
            comment = m.Comment, isApproved = m.Approved, movementType = m.Type, photo = withPhoto ? m.Photo : null
        };

        public MovementData[] GetMovementDataForToday(string username, byte[] passwordHashed) => GetAllMovementDataForDay(username, passwordHashed, DateTime.Today, 0);

        public MovementData[] GetAllMovementDataForDay(string username, byte[] passwordHashed, DateTime day, int locationId)
        {
            Check(username, passwordHashed);
            return data.Movements.Where(m => m.ClockTime.Date == day.Date && (locationId == 0 || m.LocationId == locationId)).Select(m => Describe(m, true)).ToArray();
        }

        /// <summary>The movements awaiting approval, a hundred a page.</summary>
        public MovementData[] GetMovementDataForApproval(string username, byte[] passwordHashed, int currentPage)
        {
            Check(username, passwordHashed);
            return data.Movements.Where(m => !m.Approved).Skip(currentPage * 100).Take(100).Select(m => Describe(m, false)).ToArray();
        }

        public byte[] GetPhoto(string username, byte[] passwordHashed, int movementId)
        {
            Check(username, passwordHashed);
            return data.Movements.FirstOrDefault(m => m.Id == movementId)?.Photo;
        }

        public void ApproveMovement(string username, byte[] passwordHashed, int movementId, string comment)
        {
            Check(username, passwordHashed);
            var movement = data.Movements.First(m => m.Id == movementId);
            movement.Approved = true;
            movement.Comment = comment ?? movement.Comment;
        }

        /// <summary>The site's employees with that day's first clock-in, last clock-out and remark.</summary>
        public EmployeesForLocationList[] GetEmployeesForLocations(string username, int locationId, DateTime clockDate)
        {
            User(username);
            return data.Employees.Where(e => e.Sites.Contains(locationId)).Select(e =>
            {
                var day = data.Movements.Where(m => m.WorkerId == e.Id && m.ClockTime.Date == clockDate.Date).OrderBy(m => m.ClockTime).ToList();
                data.DayRemarks.TryGetValue(e.Id + "/" + clockDate.Date.ToString("yyyy-MM-dd"), out var remark);
                return new EmployeesForLocationList
                {
                    EmpCode = e.Code, EmployeeName = e.Name, UserId = e.Id, UserIdSpecified = true, LocationId = locationId, LocationIdSpecified = true, Remarks = remark ?? "",
                    ClockIn = day.FirstOrDefault(m => m.Type == MovementTypeEnum.ClockIn)?.ClockTime,
                    ClockOut = day.LastOrDefault(m => m.Type == MovementTypeEnum.ClockOut)?.ClockTime
                };
            }).ToArray();
        }

        /// <summary>
        /// Stores each record: LogType 1 clocks in, 2 clocks out (on the next day with IsNextDay),
        /// replacing that employee's earlier record of the same kind for the day; a time of 00:00
        /// stores only the remark. The error names the first record that cannot be stored.
        /// </summary>
        public bool AddUpdateMassClockinOut(EmployeesForLocationList[] massClockInOut, DateTime clockDate, ref string errorMsg, string username)
        {
            var supervisor = User(username);
            errorMsg = "";
            foreach (var record in massClockInOut ?? new EmployeesForLocationList[0])
            {
                var type = record.LogType == 1 ? MovementTypeEnum.ClockIn : MovementTypeEnum.ClockOut;
                if (!data.Employees.Any(e => e.Id == record.UserId) || !data.Sites.Any(s => s.id == record.LocationId) || (record.LogType != 1 && record.LogType != 2))
                {
                    errorMsg = "Cannot store the record of " + record.EmployeeName;
                    return false;
                }
                data.DayRemarks[record.UserId + "/" + clockDate.Date.ToString("yyyy-MM-dd")] = record.Remarks ?? "";
                data.Movements.RemoveAll(m => m.Mass && m.WorkerId == record.UserId && m.Type == type && m.ClockTime.Date == clockDate.Date.AddDays(record.IsNextDay ? 1 : 0));
                var time = record.LogTime?.TimeOfDay ?? TimeSpan.Zero;
                if (time == TimeSpan.Zero)
                    continue;
                Add(new Movement
                {
                    ClockTime = clockDate.Date.AddDays(record.IsNextDay ? 1 : 0).Add(time), ActualTime = DateTime.Now, LocationId = record.LocationId,
                    Clat = record.clat, Clong = record.clong, Comment = record.RemarksDescription, WorkerId = record.UserId, SupervisorId = supervisor.Id, Type = type, Mass = true
                });
            }
            return true;
        }

        public bool CheckTwoFAByUser(string userId, ref string googleAuthkey)
        {
            googleAuthkey = User(userId).AuthenticatorKey ?? "";
            return googleAuthkey != "";
        }

        /// <summary>Sends the code by e-mail or SMS: here, a line on the stand-in's output.</summary>
        public bool SendOTPTwoFAEmail(string otp, string userId, string timerexpiry, ref string errorMsg, string routine)
        {
            var user = User(userId);
            var sms = routine?.ToLowerInvariant() == "sms";
            var address = sms ? user.Mobile : user.Email;
            if (string.IsNullOrEmpty(address))
            {
                errorMsg = sms ? "No mobile number is registered for " + userId : "No e-mail address is registered for " + userId;
                return false;
            }
            Console.WriteLine("{0} to {1} for {2}: code {3}, expires in {4} secs", sms ? "SMS" : "E-mail", address, user.User, otp, timerexpiry);
            return true;
        }

        public DataSet GetADFS_SSOParameters()
        {
            var table = new DataTable("SSO");
            var set = new DataSet("SSO");
            set.Tables.Add(table);
            if (customer.Sso.Count == 0)
                return set;
            foreach (var column in customer.Sso.Keys)
                table.Columns.Add(column);
            table.Rows.Add(customer.Sso.Values.ToArray());
            return set;
        }
    }
}
