/*
 * Wraps an ISoapService given at construction and forwards every call to it with its arguments
 * unchanged, adding no checks, caching or error handling. Three calling styles pass through:
 * Task-returning methods the caller awaits, blocking methods that return data directly, and void
 * methods whose results come back as events on the object from GetTMSAppWebService, as
 * MovementViewModel does for SubmitMovementCompleted. Most calls carry the username and a hashed
 * password as a byte array, and value-type arguments travel with a paired bool Specified flag.
 */
using System.Data;
using System.Threading.Tasks;
using TMSApp.Droid.TMSAppWebService;

namespace TMSApp.Helpers
{
    public class ServiceManager
    {
        /// <summary>
        /// Assigned only in the constructor, and every member reads it.
        /// </summary>
        ISoapService soapService;

        public ServiceManager(ISoapService service)
        {
            this.soapService = service;
        }

        public Task<DataSet> GetServiceUrlAsync(string CustomerID)
        {
            return soapService.GetServiceURL(CustomerID);
        }

        public Task<string> GetAppVersionsAsync(string ConfigName)
        {
            return soapService.GetAppVersions(ConfigName);
        }

        /// <summary>
        /// Blocks until the service replies and hands back its byte array without reading it.
        /// </summary>
        public byte[] IsValidUser
            (string Username, string Password)
        {
            return soapService.IsValidUser(Username, Password);
        }

        public byte[] SetUserDetails(string Username)
        {
            return soapService.SetUserDetails(Username);
        }

        /// <summary>
        /// Callers attach handlers to this object's completion events to get the results of the
        /// void Async methods below.
        /// </summary>
        public TMSAppWebService GetTMSAppWebService()
        {
           return soapService.GetTMSAppWebService();
        }

        /// <summary>
        /// Only forwards the base URL; this class keeps no copy of it.
        /// </summary>
        public void SetTMSAppWebService(string BaseURL)
        {
           soapService.SetTMSAppWebService(BaseURL);
        }

        /// <summary>
        /// Returns before the submission finishes, and the outcome arrives through
        /// SubmitMovementCompleted. userState is passed straight through. Each value is followed by
        /// its Specified flag, which MovementViewModel sets to true for every value it sends.
        /// </summary>
        public void SubmitMovementAsync(string username, byte[] passwordHashed, System.DateTime time, bool timeSpecified, System.DateTime actualTime, bool actualTimeSpecified,
            int locationId, bool locationIdSpecified, decimal clat, bool clatSpecified, decimal clong, bool clongSpecified, string comment, int workerId, bool workerIdSpecified, byte[] photo, MovementTypeEnum movementType, bool movementTypeSpecified, object userState)
        {
            soapService.SubmitMovementAsync(username, passwordHashed, time, timeSpecified, actualTime, actualTimeSpecified, locationId,
                locationIdSpecified, clat, clatSpecified, clong, clongSpecified, comment, workerId, workerIdSpecified, photo, movementType, movementTypeSpecified, userState);
        }

        public MovementData[] GetMovementDataForApproval(string username, byte[] passwordHashed, int currentPage, bool currentPageSpecified)
        {
            return soapService.GetMovementDataForApproval(username, passwordHashed, currentPage, currentPageSpecified);
        }

        public byte[] GetPhoto(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified)
        {
           return soapService.GetPhoto(username, passwordHashed, movementId, movementIdSpecified);
        }

        public void ApproveMovement(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified, string comment)
        {
            soapService.ApproveMovement(username, passwordHashed, movementId, movementIdSpecified, comment);
        }

        /// <summary>
        /// Returns nothing, so any worker list has to come from the service's completion event.
        /// </summary>
        public void GetWorkersFilteredAsync(string username, byte[] passwordHashed, string nameOrNRIC, int maxResults, bool maxResultsSpecified, int locationId)
        {
           soapService.GetWorkersFilteredAsync(username, passwordHashed, nameOrNRIC, maxResults, maxResultsSpecified, locationId);
        }

        /// <summary>
        /// Has no Async suffix but maps onto the service's GetMovementDataForTodayAsync and returns
        /// its task.
        /// </summary>
        public Task<MovementData[]> GetMovementDataForToday(string username, byte[] passwordHashed)
        {
           return soapService.GetMovementDataForTodayAsync(username, passwordHashed);
        }

        public Task<MovementData[]> GetMovementDataForDay(string username, byte[] passwordHashed, System.DateTime Day, bool DaySpecified, int LocationId, bool LocSpecified)
        {
            return soapService.GetMovementDataForDay(username, passwordHashed, Day, DaySpecified, LocationId, LocSpecified);
        }

        public LocationData[] GetLocations()
        {
            return soapService.GetLocations();
        }

        public LocationData[] GetUserLocations(string Username)
        {
            return soapService.GetUserLocations(Username);
        }

        public RemarksList[] GetRemarks(string Username)
        {
            return soapService.GetRemarks(Username);
        }
         public Task<EmployeesForLocationList[]> GetEmployeesForLocations( string Username, int LocationId,  System.DateTime ClockDate,  bool ClockDateSpecified)
         {
            return soapService.GetEmployeesForLocations(Username, LocationId, ClockDate, ClockDateSpecified);
         }

        /// <summary>
        /// ErrorMsg is passed by ref, so text the service writes into it reaches the caller. Result
        /// and Specified come back as an out pair.
        /// </summary>
        public void AddUpdateMassClockinOut(EmployeesForLocationList[] MassClockInOut, System.DateTime ClockDate, ref string ErrorMsg, string Username,out bool Result,out bool Specified)
        {
            soapService.AddUpdateMassClockinOut(MassClockInOut, ClockDate,ref ErrorMsg, Username,out Result,out Specified);
        }

        /// <summary>
        /// The answer comes back through the out pair, not a return value.
        /// </summary>
        public void IsManager(string username, byte[] passwordHashed, out bool IsManagerResult, out bool IsManagerResultSpecified)
        {
            soapService.IsManager(username, passwordHashed, out IsManagerResult, out IsManagerResultSpecified);
        }

        public void IsWorker(string username, byte[] passwordHashed, out bool IsWorkerResult, out bool IsWorkerResultSpecified)
        {
            soapService.IsWorker(username, passwordHashed, out IsWorkerResult, out IsWorkerResultSpecified);
        }

        public void GetAllMovementDataForDayAsync(string username, byte[] passwordHashed, System.DateTime day, bool daySpecified, int locationId, bool locationIdSpecified)
        {
           soapService.GetAllMovementDataForDayAsync(username, passwordHashed, day, daySpecified, locationId, locationIdSpecified);
        }

        public string GetConfigValue(string configName)
        {
           return soapService.GetConfigValue(configName);

        }
        public string GetConfigValueModule(string configName, string ModuleName)
        {
            return soapService.GetConfigValueModule(configName,ModuleName);
        }

        /// <summary>
        /// GoogleAuthkey goes in by ref, so any key the service writes replaces the caller's
        /// variable.
        /// </summary>
        public void CheckTwoFAByUser(string UserId, ref string GoogleAuthkey,out bool IsCheckTwoFAByUser,out bool IsCheckTwoFAByUserSpecified)
        {            
            soapService.CheckTwoFAByUser(UserId, ref GoogleAuthkey, out IsCheckTwoFAByUser, out IsCheckTwoFAByUserSpecified); 
        }

        /// <summary>
        /// Uses the same ref-and-out pattern: the service may rewrite ErrorMsg, and the outcome
        /// comes back through the out pair.
        /// </summary>
        public void SendOTPTwoFAEmail(string OTP, string UserId, string timerexpiry, ref string ErrorMsg, string Routine,out bool IsCheckOTPTwoFAEmail,out bool IsCheckOTPTwoFAEmailSpecified)
        {
            soapService.SendOTPTwoFAEmail(OTP, UserId, timerexpiry, ref ErrorMsg, Routine, out IsCheckOTPTwoFAEmail, out IsCheckOTPTwoFAEmailSpecified);
        }

        public DataSet GetADFS_SSOParameters()
        {
            return soapService.GetADFS_SSOParameters();
        }
    }

}
