/*
 * Declares the remote calls the app makes, many of them identified by a user name together with a
 * byte-array password hash; IsValidUser is the only one that takes a plain password string. Many
 * value-type arguments travel with a paired bool ...Specified flag, and several calls hand results
 * back through out parameters and a ref error message instead of a return value. Calls come in
 * three shapes: Task-returning ones to await, plain blocking ones, and void ones named Async whose
 * results cannot arrive through a return value.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using TMSApp.Droid.TMSAppWebService;

namespace TMSApp.Helpers
{
    /// <summary>
    /// The calls to the customer directory and the TMS web service that ServiceManager passes
    /// through; SoapService implements them on the platform.
    /// </summary>
    public interface ISoapService
    {
        Task<MovementData[]> GetMovementDataForTodayAsync(string UserName, byte[] PasswordHash);
        Task<MovementData[]> GetMovementDataForDay(string username, byte[] passwordHashed, DateTime Day, bool DaySpecified, int LocationId, bool LocSpecified);
        Task<DataSet> GetServiceURL(string CustomerID);
        Task<string> GetAppVersions(string ConfigName);
        byte[] IsValidUser(string Username, string Password);
        byte[] SetUserDetails(string Username);
        TMSAppWebService GetTMSAppWebService();
        void SetTMSAppWebService(string BaseURL);
        /// <summary>
        /// Returns void, so the outcome cannot come back through this call; time, actualTime,
        /// location, both coordinates, workerId and movementType each carry their own Specified
        /// flag, while comment and photo do not.
        /// </summary>
        void SubmitMovementAsync(string username, byte[] passwordHashed, DateTime time, bool timeSpecified, DateTime actualTime, bool actualTimeSpecified, int locationId, bool locationIdSpecified, decimal clat, bool clatSpecified, decimal clong, bool clongSpecified, string comment, int workerId, bool workerIdSpecified, byte[] photo, MovementTypeEnum movementType, bool movementTypeSpecified, object userState);
        MovementData[] GetMovementDataForApproval(string username, byte[] passwordHashed, int currentPage, bool currentPageSpecified);
        byte[] GetPhoto(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified);
        void ApproveMovement(string username, byte[] passwordHashed, int movementId, bool movementIdSpecified, string comment);
        void GetWorkersFilteredAsync(string username, byte[] passwordHashed, string nameOrNRIC, int maxResults, bool maxResultsSpecified, int locationId);
        MovementData[] GetMovementDataForToday(string username, byte[] passwordHashed);
        LocationData[] GetLocations();
        LocationData[] GetUserLocations(string Username);
        RemarksList[] GetRemarks(string Username);
        Task<EmployeesForLocationList[]> GetEmployeesForLocations(string UserName, int LocationId, DateTime ClockDate, bool ClockDateSpecified);
        /// <summary>
        /// The result comes back only through the out flags Result and Specified, and ErrorMsg is
        /// passed by ref so the call can replace the caller's string; the whole list goes in as one
        /// array for a single ClockDate.
        /// </summary>
        void AddUpdateMassClockinOut(EmployeesForLocationList[] MassClockInOut, DateTime ClockDate, ref string ErrorMsg, string Username, out bool Result, out bool Specified);
        void IsManager(string username, byte[] passwordHashed, out bool IsManagerResult, out bool IsManagerResultSpecified);
        void IsWorker(string username, byte[] passwordHashed, out bool IsWorkerResult, out bool IsWorkerResultSpecified);
        void GetAllMovementDataForDayAsync(string username, byte[] passwordHashed, DateTime day, bool daySpecified, int locationId, bool locationIdSpecified);
        string GetConfigValue(string configName);
        string GetConfigValueModule(string configName, string ModuleName);
        /// <summary>
        /// GoogleAuthkey is passed by ref, so a key can come back in it next to the two out flags;
        /// this call takes a UserId and no password hash.
        /// </summary>
        void CheckTwoFAByUser(string UserId, ref string GoogleAuthkey, out bool IsCheckTwoFAByUser, out bool IsCheckTwoFAByUserSpecified);
        void SendOTPTwoFAEmail(string OTP, string UserId, string timerexpiry, ref string ErrorMsg, string Routine, out bool IsCheckOTPTwoFAEmail, out bool IsCheckOTPTwoFAEmailSpecified);
        DataSet GetADFS_SSOParameters();
    }
}
