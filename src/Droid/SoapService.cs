/*
 * Wraps two generated SOAP proxies: a URL-lookup service created up front, and the main TMSApp web
 * service whose endpoint is only known after GetServiceURL reads it for a customer or
 * SetTMSAppWebService is handed it. Every method except GetServiceURL, GetAppVersions and the
 * proxy getter and setter forwards to that main proxy, so it must be configured first. The
 * Task-returning methods push the blocking proxy calls onto the thread pool, the void Async ones
 * only start a call on the proxy, and the rest block the caller.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using TMSApp.Helpers;
using TMSApp.Droid;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.Droid.GetServiceURLs;

namespace TMSApp.Droid
{
    /// <summary>
    /// Service to make async calls to WebService
    /// </summary>
    public class SoapService : ISoapService
    {
        /// <summary>
        /// Main service proxy; null until an endpoint is set, and replaced each time a new one is.
        /// </summary>
        TMSAppWebService.TMSAppWebService TMSAppService;
        /// <summary>
        /// Lookup proxy for per-customer service URLs and app versions, usable right after
        /// construction.
        /// </summary>
        GetServiceURLs.GetServiceURLs ServiceUrl;
        /// <summary>
        /// Last endpoint base read by GetServiceURL, kept without the .svc suffix.
        /// </summary>
        string BaseURL = string.Empty;
        /// <summary>
        /// Last DataSet from the lookup, which is also what GetServiceURL returns when the lookup
        /// fails.
        /// </summary>
        DataSet BaseURLDataSet;
        /// <summary>
        /// Setup our soap service.
        /// </summary>
        public SoapService()
        {
            ServiceUrl = new TMSApp.Droid.GetServiceURLs.GetServiceURLs();
        }
        async public Task<MovementData[]> GetMovementDataForTodayAsync(string UserName, byte[] PasswordHash)
        {
            // Sorted by clockTime descending, so the newest movement comes first.
            return await Task.Run(() => TMSAppService.GetMovementDataForToday(UserName, PasswordHash).OrderByDescending(c => c.clockTime).ToArray());
        }
        async public Task<MovementData[]> GetMovementDataForDay(string username, byte[] passwordHashed, System.DateTime Day, bool DaySpecified, int LocationId, bool LocSpecified)
        {
            // Same newest-first ordering as the today variant, over the chosen day and location.
            return await Task.Run(() => TMSAppService.GetAllMovementDataForDay(username, passwordHashed, Day, DaySpecified, LocationId, LocSpecified).OrderByDescending(c => c.clockTime).ToArray());
        }
        async public Task<DataSet> GetServiceURL(string CustomerID)
        {
            try
            {
                return await Task.Run(() =>
                {
                    // The empty DataSet is replaced on success, but if GetUserURLS throws it is
                    // what the catch below returns.
                    BaseURLDataSet = new DataSet();
                    BaseURLDataSet = ServiceUrl.GetUserURLS(CustomerID);
                    // Only a lookup with at least one row changes the endpoint; otherwise the
                    // previous proxy, possibly none, stays in use.
                    if (BaseURLDataSet != null && BaseURLDataSet.Tables.Count > 0 && BaseURLDataSet.Tables[0].Rows.Count > 0)
                    {
                        // Only the first row is read and its TMSAPP_WS_URL value is trimmed, so
                        // "base " becomes "base" and the proxy URL becomes
                        // "base/TMSAppWebService.svc".
                        BaseURL = BaseURLDataSet.Tables[0].Rows[0]["TMSAPP_WS_URL"].ToString().Trim();
                        TMSAppService = new TMSAppWebService.TMSAppWebService() { Url = BaseURL + "/TMSAppWebService.svc" };

                    }
                    return BaseURLDataSet;
                });
            }
            catch (Exception)
            {
                // Returns whatever the field held when the failure happened: the fresh empty
                // DataSet, or the fetched one if reading its row failed.
                return BaseURLDataSet;
            }
        }
        async public Task<string> GetAppVersions(string ConfigName)
        {
            return await Task.Run(() =>
            {
                // Uses the lookup proxy, so it works before any main endpoint is set.
                return ServiceUrl.GetMobileVersions(ConfigName); ;
            });
        }
        /// <summary>
        /// Synchronous wrappers like this one block the calling thread for the whole SOAP round
        /// trip.
        /// </summary>
        public byte[] IsValidUser(string Username, string Password)
        {
            return TMSAppService.IsValidUser(Username, Password);
        }
        public byte[] SetUserDetails(string Username)
        {
            return TMSAppService.SetUserDetails(Username);
        }
        /// <summary>
        /// Hands out the proxy itself so callers can use what this class does not wrap, including
        /// anything tied to the void Async calls below.
        /// </summary>
        public TMSApp.Droid.TMSAppWebService.TMSAppWebService GetTMSAppWebService()
        {
            return TMSAppService;
        }
        /// <summary>
        /// Sets the endpoint directly without a lookup; BaseURL here is the parameter, so the
        /// BaseURL field is left unchanged.
        /// </summary>
        public void SetTMSAppWebService(string BaseURL)
        {
            TMSAppService = new TMSAppWebService.TMSAppWebService() { Url = BaseURL + "/TMSAppWebService.svc" };
        }
        public void SubmitMovementAsync(string username, byte[] passwordHashed, System.DateTime time, bool timeSpecified, System.DateTime actualTime, bool actualTimeSpecified, int locationId, bool locationIdSpecified, decimal clat, bool clatSpecified, decimal clong, bool clongSpecified, string comment, int workerId, bool workerIdSpecified, byte[] photo, TMSApp.Droid.TMSAppWebService.MovementTypeEnum movementType, bool movementTypeSpecified, object userState)
        {
            // Starts the proxy's asynchronous submit and returns at once; nothing comes back here,
            // and userState is passed through untouched.
            TMSAppService.SubmitMovementAsync(username, passwordHashed, time, timeSpecified, actualTime, actualTimeSpecified, locationId, locationIdSpecified, clat, clatSpecified, clong, clongSpecified, comment, workerId, workerIdSpecified, photo, movementType, movementTypeSpecified, userState);
        }

        public TMSApp.Droid.TMSAppWebService.MovementData[] GetMovementDataForApproval(string username, byte[] passwordHashed, int currentPage, bool currentPageSpecified)
        {
            return TMSAppService.GetMovementDataForApproval(username, passwordHashed, currentPage, currentPageSpecified);
        }
        public byte[] GetPhoto(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified)
        {
            return TMSAppService.GetPhoto(username, passwordHashed, movementId, movementIdSpecified);
        }
        public void ApproveMovement(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified, string comment)
        {
            TMSAppService.ApproveMovement(username, passwordHashed, movementId, movementIdSpecified, comment);
        }
        public void GetWorkersFilteredAsync(string username, byte[] passwordHashed, string nameOrNRIC, int maxResults, bool maxResultsSpecified, int locationId)
        {
            TMSAppService.GetWorkersFilteredAsync(username, passwordHashed, nameOrNRIC, maxResults, maxResultsSpecified, maxResultsSpecified, maxResultsSpecified, locationId, maxResultsSpecified);
        }
        public TMSApp.Droid.TMSAppWebService.MovementData[] GetMovementDataForToday(string username, byte[] passwordHashed)
        {
            return TMSAppService.GetMovementDataForToday(username, passwordHashed);
        }
        public TMSApp.Droid.TMSAppWebService.LocationData[] GetLocations()
        {
            return TMSAppService.GetLocations();
        }
        public LocationData[] GetUserLocations(string Username)
        {
            return TMSAppService.GetUserLocations(Username);
        }
        public RemarksList[] GetRemarks(string Username)
        {
            return TMSAppService.GetRemarks(Username);
        }
        async public Task<EmployeesForLocationList[]> GetEmployeesForLocations(string UserName, int LocationId, DateTime ClockDate, bool ClockDateSpecified)
        {

            // The flag after LocationId is always sent as true.
            return await Task.Run(() => TMSAppService.GetEmployeesForLocations(UserName, LocationId, true, ClockDate, ClockDateSpecified).ToArray());
        }
        public void AddUpdateMassClockinOut(TMSApp.Droid.TMSAppWebService.EmployeesForLocationList[] MassClockInOut, DateTime ClockDate, ref string ErrorMsg, string Username, out bool Result, out bool Specified)
        {
            // ClockDate is always marked as specified; ErrorMsg is ref so the service can hand
            // back a message, while Result and Specified come back as outs.
            TMSAppService.AddUpdateMassClockinOut(MassClockInOut, ClockDate, true, ref ErrorMsg, Username, out Result, out Specified);
        }
        public void IsManager(string username, byte[] passwordHashed, out bool IsManagerResult, out bool IsManagerResultSpecified)
        {
            // As with IsWorker, the Specified out value tells whether the service actually sent
            // the bool result.
            TMSAppService.IsManager(username, passwordHashed, out IsManagerResult, out IsManagerResultSpecified);
        }
        public void IsWorker(string username, byte[] passwordHashed, out bool IsWorkerResult, out bool IsWorkerResultSpecified)
        {
            TMSAppService.IsWorker(username, passwordHashed, out IsWorkerResult, out IsWorkerResultSpecified);
        }
        public void GetAllMovementDataForDayAsync(string username, byte[] passwordHashed, System.DateTime day, bool daySpecified, int locationId, bool locationIdSpecified)
        {
            TMSAppService.GetAllMovementDataForDayAsync(username, passwordHashed, day, daySpecified, locationId, locationIdSpecified);
        }
        public string GetConfigValue(string configName)
        {
            return TMSAppService.GetConfigValue(configName);
        }
        public string GetConfigValueModule(string configName, string ModuleName)
        {
            return TMSAppService.GetConfigValueModule(configName, ModuleName);
        }
        public void CheckTwoFAByUser(string UserId, ref string GoogleAuthkey, out bool IsCheckTwoFAByUser, out bool IsCheckTwoFAByUserSpecified)
        {
            // The key argument is passed by ref so the service can return a value in it.
            TMSAppService.CheckTwoFAByUser(UserId, ref GoogleAuthkey, out IsCheckTwoFAByUser, out IsCheckTwoFAByUserSpecified);
        }
        public void SendOTPTwoFAEmail(string OTP, string UserId, string timerexpiry, ref string ErrorMsg, string Routine, out bool IsCheckOTPTwoFAEmail, out bool IsCheckOTPTwoFAEmailSpecified)
        {
            // ErrorMsg is passed by ref to carry back any message; the two outs report the outcome
            // and whether it was sent.
            TMSAppService.SendOTPTwoFAEmail(OTP, UserId, timerexpiry, ref ErrorMsg, Routine, out IsCheckOTPTwoFAEmail, out IsCheckOTPTwoFAEmailSpecified);
        }
        public DataSet GetADFS_SSOParameters()
        {
            return TMSAppService.GetADFS_SSOParameters();
        }
    }
}
