/*
 * Drives the app's sign-in flow. The page binds to the credential properties and the five
 * commands, and hears about progress only through MessagingCenter messages such as "startLogin",
 * "endLogin", "failedLogin", "Authentication", "Continue", "showTimer" and "hideTimer". Login
 * looks up the customer's row and picks one of three routes from AUTH_METHOD: a password check, an
 * ADFS web page, or Azure AD sign-in. Each route either saves the session in
 * Application.Current.Properties and replaces the main page, or, when the 2FARequired setting is
 * "L", sets up a one-time code and waits for Verify. GOtp, username, customerID, TotalSec and
 * RunTimer are shared between Login, Resend, Verify and the countdown, so Verify and Resend rely
 * on Login having filled them first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Configuration;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using TMSApp.Droid;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Google.Authenticator;

namespace TMSApp.ViewModels
{
    /// <summary>
    /// None of the property setters raise change notifications, so state changes reach the page
    /// only through the MessagingCenter messages this class sends.
    /// </summary>
    public class LoginViewModel
    {
        public const string OTPPropertyName = "OTP";
        /// <summary>
        /// Code typed by the user. ExecuteVerifyCommand compares it with GeneratedOtp for email and
        /// SMS, or checks it as an authenticator PIN.
        /// </summary>
        private string otp = string.Empty;
        public const string UsernamePropertyName = "Username";
        public const string PasswordPropertyName = "Password";
        public const string CustomerIDName = "CustomerID";
        /// <summary>
        /// Six-digit code issued at login or resend, on the email and SMS routes only. The Google
        /// Authenticator route never sets it and checks the typed PIN against the user's stored key
        /// instead.
        /// </summary>
        private string GeneratedOtp = string.Empty;
        /// <summary>
        /// For password logins this is typed by the user. After Azure AD sign-in,
        /// RefreshUserDataAsync overwrites it with the profile name minus its domain, and that name
        /// is then used for the code sender and SetUserDetails.
        /// </summary>
        private string username = string.Empty;
        private string password = string.Empty;
        private string customerID = string.Empty;


        /// <summary>
        /// This is the value the countdown callback returns: while it is true the one-second Device
        /// timer keeps firing. TimerStopEmail and expiry set it false, so the next tick ends the
        /// timer.
        /// </summary>
        private bool _RunTimer;
        /// <summary>
        /// IsTimeExpired, IsTimer and IsResendOTP are set together when the countdown reaches zero:
        /// expired, timer off, resend offered.
        /// </summary>
        private bool _IsTimeExpired;
        private bool _IsTimer;
        private bool _IsResendOTP;
        public bool RunTimer
        {
            get { return _RunTimer; }
            set { _RunTimer = value; }
        }
        public bool IsTimeExpired
        {
            get { return _IsTimeExpired; }
            set { _IsTimeExpired = value; }
        }
        public bool IsTimer
        {
            get { return _IsTimer; }
            set { _IsTimer = value; }
        }
        public bool IsResendOTP
        {
            get { return _IsResendOTP; }
            set { _IsResendOTP = value; }
        }

        /// <summary>
        /// Countdown sentence rebuilt on each tick and cleared to empty on expiry.
        /// </summary>
        private string _TimeinSeconds;
        public string TimeinSeconds
        {
            get { return _TimeinSeconds; }
            set { _TimeinSeconds = value; }
        }

        /// <summary>
        /// Seconds left on the current code. It is loaded from the Timerexpiry setting whenever a
        /// code is issued and decremented once per tick on the main thread.
        /// </summary>
        private int _TotalSec;
        public int TotalSec
        {
            get { return _TotalSec; }
            set { _TotalSec = value; }
        }


        public string AuthenticationlblName = "Authentication";
        /// <summary>
        /// Route label set at login: "Google Authenticator", "Email" or "SMS". ExecuteResendCommand
        /// lowercases it to name the channel, so "Email" and "SMS" must keep matching the channel
        /// names "email" and "sms".
        /// </summary>
        private string Authentication = string.Empty;
        /// <summary>
        /// Address of the ADFS login page, built from the customer's Mobile_WS_URL before the
        /// "Continue" message is sent.
        /// </summary>
        private string AdfSUrl = string.Empty;
        /// <summary>
        /// Kept from the constructor; page changes in this class are made by assigning
        /// Application.Current.MainPage.
        /// </summary>
        INavigation navigation;

        public LoginViewModel(INavigation navigation)
        {
            this.navigation = navigation;
        }
        #region Properties

        public string OTP
        {
            get
            {
                return otp;
            }
            set
            {

                otp = value;
            }
        }

        public string GOtp
        {
            get
            {
                return GeneratedOtp;
            }
            set
            {

                GeneratedOtp = value;
            }
        }
        public string Username
        {
            get
            {
                return username;
            }
            set
            {

                username = value;
            }
        }
        public string Password
        {
            get
            {
                return password;
            }
            set
            {

                password = value;
            }
        }
        /// <summary>
        /// Key for the customer lookup. It must be set before LoginCommand runs, since a blank
        /// value stops the login with an alert.
        /// </summary>
        public string CustomerID
        {
            get
            {
                return customerID;
            }
            set
            {

                customerID = value;
            }
        }

        public string Authenticationlbl { get { return Authentication; } set { Authentication = value; } }
        public string ADFSUrl { get { return AdfSUrl; } set { AdfSUrl = value; } }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is created on the first read of its property and cached in these fields, so
        /// repeated reads return the same instance.
        /// </summary>
        Command loginCommand;
        Command verifyCommand;
        Command cancelCommand;
        Command continueCommand;
        Command resendCommand;

        public const string LoginCommandPropertyName = "LoginCommand";
        public const string VerifyCommandPropertyName = "VerifyCommand";
        public const string CancelCommandPropertyName = "CancelCommand";
        public const string ContinueCommandPropertyName = "ContinueCommand";
        public const string ResendCommandPropertyName = "ResendCommand";
        public Command LoginCommand
        {
            // Command takes an Action, so this async lambda runs as async void: Execute returns at
            // the first await and the caller gets no Task to observe.
            get { return loginCommand ?? (loginCommand = new Command(async () => await ExecuteLoginCommand())); }
        }

        public Command VerifyCommand
        {
            get { return verifyCommand ?? (verifyCommand = new Command(async () => await ExecuteVerifyCommand())); }
        }

        public Command CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new Command(async () => await ExecuteCancelCommand())); }
        }

        public Command ResendCommand
        {
            get { return resendCommand ?? (resendCommand = new Command(async () => await ExecuteResendCommand())); }
        }

        public Command ContinueCommand
        {
            get { return continueCommand ?? (continueCommand = new Command(async () => await ExecuteContinueCommand())); }
        }

        /// <summary>
        /// Returns a value from minValue up to, but not including, maxValue. Four bytes from the
        /// platform cryptographic generator become an unsigned int, which is reduced modulo the
        /// range width. For 100000 and 999999 the width is 899999, so a raw value of 1,000,000
        /// gives 100000 + 100001 = 200001. maxValue must exceed minValue, because equal values make
        /// the modulus zero and throw DivideByZeroException.
        /// </summary>
        private static int NextSecureNumber(int minValue, int maxValue)
        {
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            uint value = BitConverter.ToUInt32(buffer, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Runs the whole sign-in. "startLogin" goes out first, and the error paths end with
        /// "endLogin", or "failedLogin" for rejected credentials. The other paths end by replacing
        /// the main page, sending "Authentication" to open code entry, or sending "Continue" for
        /// ADFS.
        /// </summary>
        protected async Task ExecuteLoginCommand()
        {
            try
            {
                // This is sent before any validation, so even a blank customer ID produces a
                // start/end pair of messages.
                MessagingCenter.Send<LoginViewModel>(this, "startLogin");
                if (customerID.Equals(""))
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "Customer ID cannot be blank", "OK");
                    MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                }
                else
                {
                    // CheckConnection refreshes App.IsNetworkAccessing, so the flag is read only
                    // after it completes.
                    await App.CheckConnection();
                    if (App.IsNetworkAccessing == true)
                    {

                        #region HRIQ Changes for Auth method
                        // One lookup per customer. Its first row carries AUTH_METHOD and the
                        // service URLs used by every route below.
                        DataSet geturl = await App.ServiceManager.GetServiceUrlAsync(customerID);

                        // No table or no row means the customer ID is unknown, which is reported
                        // by the alert at the end of this block.
                        if (geturl.Tables.Count > 0 && geturl.Tables[0].Rows.Count > 0)
                        {
                            string authmethod = geturl.Tables[0].Rows[0]["AUTH_METHOD"].ToString().Trim();
                            // Written to the in-memory properties before any branch runs, so it
                            // stays set even when the login then fails.
                            Application.Current.Properties["AuthenticationMethod"] = authmethod;
                            // HRIQ or a blank method both mean the app's own password check. A
                            // DBNull column turns into "" through ToString, so it also takes this
                            // branch.
                            if (authmethod == "HRIQ" || authmethod == "" || authmethod == null)
                            {
                                // Only the password is checked for emptiness here; the username
                                // goes on to IsValidUser as typed.
                                if (password == "")
                                {
                                    await Application.Current.MainPage.DisplayAlert("Error", "Password cannot be empty", "OK");
                                    MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                                    return;
                                }
                                // A null result means the credentials were rejected. Otherwise the
                                // returned bytes are what gets saved under "password" when no
                                // second factor is required.
                                byte[] result = App.ServiceManager.IsValidUser(username, password);
                                if (result == null)
                                {
                                    MessagingCenter.Send<LoginViewModel>(this, "failedLogin");
                                }
                                else
                                {
                                    // Errors from the second-factor setup or the session save are
                                    // caught here, shown after the try block, and followed by
                                    // "endLogin", so the outer catch never sees them.
                                    int _check = 0;
                                    Exception ex = null;

                                    try
                                    {
                                        // 2FARequired in the CM module decides the route: "L",
                                        // with case and surrounding spaces ignored, issues a code,
                                        // and anything else signs in at once. A null setting
                                        // throws at Trim and is reported by the catch below.
                                        string checkTwoFAEnabled = App.ServiceManager.GetConfigValueModule("2FARequired", "CM");
                                        if (checkTwoFAEnabled.Trim().ToUpper() == "L")
                                        {
                                            string otp;
                                            // A fresh six-digit code is made on every login, even
                                            // on the Google Authenticator route, where it is
                                            // neither sent nor kept.
                                            int myRandomNo = NextSecureNumber(100000, 999999);
                                            otp = myRandomNo.ToString("D6");
                                            // Timerexpiry gives the code lifetime in seconds.
                                            // Blank, null or "0" fall back to "120", so TotalSec
                                            // ends up 120. "90" gives 90, while non-numeric text
                                            // makes Convert.ToInt32 throw into the catch below.
                                            string expirytimetwofa = Convert.ToString(App.ServiceManager.GetConfigValueModule("Timerexpiry", "CM"));
                                            if (expirytimetwofa == "" || expirytimetwofa == "0" || expirytimetwofa == null)
                                            {
                                                TotalSec = 120;
                                                expirytimetwofa = "120";
                                            }
                                            TotalSec = Convert.ToInt32(expirytimetwofa);
                                            string routinetype = App.ServiceManager.GetConfigValueModule("2FARoutines", "CM");
                                            // The routine is compared as trimmed, lowercased text,
                                            // so " Email " selects email. Any other routine still
                                            // sends "Authentication", but with no code and no
                                            // timer.
                                            if (routinetype.Trim().ToLower() == "google authenticator")
                                            {
                                                Authenticationlbl = "Google Authenticator";
                                            }
                                            else if (routinetype.Trim().ToLower() == "email")
                                            {
                                                Authenticationlbl = "Email";
                                                // GOtp must hold the code before sending, because
                                                // ExecuteVerifyCommand compares the typed value with
                                                // it.
                                                GOtp = otp;
                                                string errmsg1 = "";
                                                Boolean sendstatus;
                                                Boolean updatestatus;
                                                // The sender returns errmsg1 by ref. A non-empty
                                                // message is shown, but the countdown still starts
                                                // and the code screen still opens.
                                                App.ServiceManager.SendOTPTwoFAEmail(GOtp, username, expirytimetwofa, ref errmsg1, "email", out sendstatus, out updatestatus);
                                                if (errmsg1 != "")
                                                {
                                                    await Application.Current.MainPage.DisplayAlert("Error", errmsg1, "OK");
                                                }
                                                // Starts the one-second countdown from TotalSec;
                                                // "email" selects the email wording of the countdown
                                                // text.
                                                TimerStartEmail("email");
                                            }
                                            else if (routinetype.Trim().ToLower() == "sms")
                                            {
                                                Authenticationlbl = "SMS";
                                                GOtp = otp;
                                                string errmsg1 = "";
                                                Boolean sendstatus;
                                                Boolean updatestatus;
                                                // Same sender as the email branch, with "sms" as the
                                                // channel, so the countdown uses the mobile-number
                                                // wording.
                                                App.ServiceManager.SendOTPTwoFAEmail(GOtp, username, expirytimetwofa, ref errmsg1, "sms", out sendstatus, out updatestatus);
                                                if (errmsg1 != "")
                                                {
                                                    await Application.Current.MainPage.DisplayAlert("Error", errmsg1, "OK");
                                                }
                                                TimerStartEmail("sms");
                                            }
                                            // Tells the page to show code entry;
                                            // ExecuteVerifyCommand completes the sign-in from
                                            // there.
                                            MessagingCenter.Send<LoginViewModel>(this, "Authentication");
                                        }
                                        else
                                        {
                                            // Without a second factor the session is saved at
                                            // once. The username, the bytes from IsValidUser, the
                                            // customer ID and the TMSAPP_WS_URL base are written
                                            // and persisted before MainPage replaces the login
                                            // page.
                                            string baseurl = geturl.Tables[0].Rows[0]["TMSAPP_WS_URL"].ToString().Trim();
                                            Application.Current.Properties["username"] = username;
                                            Application.Current.Properties["password"] = result;
                                            Application.Current.Properties["customerID"] = customerID;
                                            Application.Current.Properties["baseURL"] = baseurl;
                                            await Application.Current.SavePropertiesAsync();
                                            Application.Current.MainPage = new MainPage();
                                            // Username and CustomerID are getters over the same
                                            // fields, so these writes put back the values just
                                            // saved. They happen after SavePropertiesAsync and
                                            // stay in memory until the next save.
                                            IDictionary<string, object> prop = Application.Current.Properties;
                                            if (!prop.ContainsKey("username"))
                                                prop.Add("username", Username);
                                            else
                                                prop["username"] = Username;
                                            if (!prop.ContainsKey("customerID"))
                                                prop.Add("customerID", CustomerID);
                                            else
                                                prop["customerID"] = CustomerID;

                                            MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                                        }
                                    }
                                    catch (Exception sht)
                                    {
                                        ex = sht;
                                        _check = 1;
                                    }
                                    if (_check == 1)
                                    {
                                        await Application.Current.MainPage.DisplayAlert("Error", ex.Message.ToString(), "OK");
                                        MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                                    }

                                }
                            }
                            else if (authmethod == "ADFS")
                            {
                                string mobileendpoint;
                                string MaintenancePageUrl;
                                // The outer check has already confirmed a first row, so
                                // Mobile_WS_URL is read from that same row.
                                if (geturl.Tables.Count > 0 && geturl.Tables[0].Rows.Count > 0)
                                {
                                    mobileendpoint = geturl.Tables[0].Rows[0]["Mobile_WS_URL"].ToString().Trim();
                                }
                                else
                                {
                                    mobileendpoint = "";
                                }
                                // The login page address is the base with "/ADFSLogin.aspx"
                                // appended; a base X becomes X/ADFSLogin.aspx.
                                MaintenancePageUrl = mobileendpoint + "/ADFSLogin.aspx";
                                ADFSUrl = MaintenancePageUrl;
                                // A fixed single-sign-out address is stored for the logout step.
                                Application.Current.Properties["ADFS_SSO_LOGOUT_URL"] = "https://adfs.example/adfs/ls?wa=wsignout1.0";

                                // No session is saved on this branch. ADFSUrl and the "Continue"
                                // message are all it leaves, and ExecuteContinueCommand picks up
                                // the flow afterwards.
                                MessagingCenter.Send<LoginViewModel>(this, "Continue");
                            }
                            else if (authmethod == "AzureAD")
                            {

                                // The SSO settings row is read here and again inside AzureADLogin.
                                // A missing row, or ADFS_SSO_ENABLED other than "Y", stops with an
                                // alert and "endLogin".
                                DataSet ds = new DataSet();
                                ds = App.ServiceManager.GetADFS_SSOParameters();
                                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                {
                                    DataRow drow = ds.Tables[0].Rows[0];

                                    if (drow["ADFS_SSO_ENABLED"].ToString().Trim() == "Y")
                                    {
                                        string clientID, tenantURL, returnURL;
                                        clientID = drow["AZURE_APPID"].ToString().Trim();
                                        tenantURL = drow["AZURE_TENANT_URL"].ToString().Trim();
                                        returnURL = drow["AZURE_RETURN_URL"].ToString().Trim();

                                        // When AzureADLogin returns false it has already shown its
                                        // alert and sent "endLogin", so this path just returns. On
                                        // success it has replaced username with the profile name,
                                        // and that name is what the code sender and SetUserDetails
                                        // receive below.
                                        if (!await AzureADLogin())
                                            return;

                                        int _check = 0;
                                        Exception ex = null;

                                        try
                                        {
                                            string checkTwoFAEnabled = App.ServiceManager.GetConfigValueModule("2FARequired", "CM");
                                            if (checkTwoFAEnabled.Trim().ToUpper() == "L")
                                            {
                                                string otp;
                                                // Same code generation, lifetime fallback and
                                                // routine choice as the password route, but it runs
                                                // after Azure AD has set username.
                                                int myRandomNo = NextSecureNumber(100000, 999999);
                                                otp = myRandomNo.ToString("D6");
                                                string expirytimetwofa = Convert.ToString(App.ServiceManager.GetConfigValueModule("Timerexpiry", "CM"));
                                                if (expirytimetwofa == "" || expirytimetwofa == "0" || expirytimetwofa == null)
                                                {
                                                    TotalSec = 120;
                                                    expirytimetwofa = "120";
                                                }
                                                TotalSec = Convert.ToInt32(expirytimetwofa);


                                                string routinetype = App.ServiceManager.GetConfigValueModule("2FARoutines", "CM");
                                                if (routinetype.Trim().ToLower() == "google authenticator")
                                                {
                                                    Authenticationlbl = "Google Authenticator";
                                                }
                                                else if (routinetype.Trim().ToLower() == "email")
                                                {
                                                    Authenticationlbl = "Email";
                                                    GOtp = otp;
                                                    string errmsg1 = "";
                                                    Boolean sendstatus;
                                                    Boolean updatestatus;
                                                    App.ServiceManager.SendOTPTwoFAEmail(GOtp, username, expirytimetwofa, ref errmsg1, "email", out sendstatus, out updatestatus);
                                                    if (errmsg1 != "")
                                                    {
                                                        await Application.Current.MainPage.DisplayAlert("Error", errmsg1, "OK");
                                                    }
                                                    TimerStartEmail("email");
                                                }
                                                else if (routinetype.Trim().ToLower() == "sms")
                                                {
                                                    Authenticationlbl = "SMS";
                                                    GOtp = otp;
                                                    string errmsg1 = "";
                                                    Boolean sendstatus;
                                                    Boolean updatestatus;
                                                    App.ServiceManager.SendOTPTwoFAEmail(GOtp, username, expirytimetwofa, ref errmsg1, "sms", out sendstatus, out updatestatus);
                                                    if (errmsg1 != "")
                                                    {
                                                        await Application.Current.MainPage.DisplayAlert("Error", errmsg1, "OK");
                                                    }
                                                    TimerStartEmail("sms");
                                                }
                                                MessagingCenter.Send<LoginViewModel>(this, "Authentication");
                                            }
                                            else
                                            {
                                                string baseurl = geturl.Tables[0].Rows[0]["TMSAPP_WS_URL"].ToString().Trim();
                                                Application.Current.Properties["username"] = username;
                                                // This route has no password bytes, so the stored
                                                // "password" value comes from SetUserDetails for the
                                                // signed-in name.
                                                Application.Current.Properties["password"] = App.ServiceManager.SetUserDetails(username);
                                                Application.Current.Properties["customerID"] = customerID;
                                                Application.Current.Properties["baseURL"] = baseurl;
                                                await Application.Current.SavePropertiesAsync();
                                                Application.Current.MainPage = new MainPage();
                                                IDictionary<string, object> prop = Application.Current.Properties;
                                                if (!prop.ContainsKey("username"))
                                                    prop.Add("username", Username);
                                                else
                                                    prop["username"] = Username;
                                                if (!prop.ContainsKey("customerID"))
                                                    prop.Add("customerID", CustomerID);
                                                else
                                                    prop["customerID"] = CustomerID;

                                                MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                                            }
                                        }
                                        catch (Exception sht)
                                        {
                                            ex = sht;
                                            _check = 1;
                                        }
                                        if (_check == 1)
                                        {
                                            await Application.Current.MainPage.DisplayAlert("Error", ex.Message.ToString(), "OK");
                                            MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                                        }

                                    }
                                    else
                                    {
                                        await Application.Current.MainPage.DisplayAlert("Error", "Not Configure Azure AD for this Customer ID", "OK");
                                        MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                                    }
                                }
                                else
                                {
                                    await Application.Current.MainPage.DisplayAlert("Error", "Not Configure Azure AD for thsi Customer ID", "OK");
                                    MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                                }

                            }
                        }
                        else
                        {
                            // Reached when the customer lookup returns no table or no row.
                            await Application.Current.MainPage.DisplayAlert("Error", "No such Customer ID exists! Please approach HR to obtain the Customer ID", "OK");
                            MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                        }
                        #endregion
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", "No internet connection", "OK");
                        MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the connection check, the customer lookup and anything not
                // caught inside a branch, such as a missing column in the customer row.
                await Application.Current.MainPage.DisplayAlert("Error", ex.Message.ToString(), "OK");
                MessagingCenter.Send<LoginViewModel>(this, "endLogin");
            }
        }

        /// <summary>
        /// Checks the typed OTP using the routine read again from the 2FARoutines setting, not from
        /// Authenticationlbl. Google Authenticator PINs are checked against the user's key, and
        /// other routines against GOtp. On a match it looks the customer row up again and saves the
        /// session the same way as a login without a second factor.
        /// </summary>
        protected async Task ExecuteVerifyCommand()
        {

            try
            {
                if (App.ServiceManager.GetConfigValueModule("2FARoutines", "CM").Trim().ToLower() == "google authenticator")
                {
                    string googlekey = "";
                    Boolean keystatus;
                    Boolean authstatus;

                    // CheckTwoFAByUser fills googlekey by ref with the user's stored key.
                    App.ServiceManager.CheckTwoFAByUser(username, ref googlekey, out keystatus, out authstatus);
                    var tfa = new TwoFactorAuthenticator();
                    // The shared secret is the trimmed, uppercased username followed by the key: "
                    // user1 " with key K gives "USER1K". It must match how the key was set up in
                    // the authenticator app.
                    var authenticationToken = username.Trim().ToUpper() + googlekey;
                    // Passed as the time tolerance, so a PIN from a nearby time step within twenty
                    // seconds still validates.
                    TimeSpan validTime = TimeSpan.FromSeconds(20);
                    if (tfa.ValidateTwoFactorPIN(authenticationToken, OTP, validTime))
                    {

                        DataSet geturl = await App.ServiceManager.GetServiceUrlAsync(customerID);
                        // If the customer row is missing now, no alert is shown and the method
                        // simply ends.
                        if (geturl.Tables.Count > 0 && geturl.Tables[0].Rows.Count > 0)
                        {
                            string baseurl = geturl.Tables[0].Rows[0]["TMSAPP_WS_URL"].ToString().Trim();
                            Application.Current.Properties["username"] = username;
                            Application.Current.Properties["password"] = App.ServiceManager.SetUserDetails(username);
                            Application.Current.Properties["customerID"] = customerID;
                            Application.Current.Properties["baseURL"] = baseurl;
                            await Application.Current.SavePropertiesAsync();
                            Application.Current.MainPage = new MainPage();
                            IDictionary<string, object> prop = Application.Current.Properties;
                            if (!prop.ContainsKey("username"))
                                prop.Add("username", Username);
                            else
                                prop["username"] = Username;
                            if (!prop.ContainsKey("customerID"))
                                prop.Add("customerID", CustomerID);
                            else
                                prop["customerID"] = CustomerID;

                            MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                            return;
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", "Invalid OTP", "OK");
                        return;
                    }
                }
                else
                {
                    // Codes are compared as exact strings, so leading zeros and stray spaces
                    // count.
                    if (OTP == GOtp)
                    {
                        // Clearing RunTimer makes the countdown's next tick its last.
                        TimerStopEmail();
                        DataSet geturl = await App.ServiceManager.GetServiceUrlAsync(customerID);

                        if (geturl.Tables.Count > 0 && geturl.Tables[0].Rows.Count > 0)
                        {
                            string baseurl = geturl.Tables[0].Rows[0]["TMSAPP_WS_URL"].ToString().Trim();
                            Application.Current.Properties["username"] = username;
                            Application.Current.Properties["password"] = App.ServiceManager.SetUserDetails(username);
                            Application.Current.Properties["customerID"] = customerID;
                            Application.Current.Properties["baseURL"] = baseurl;
                            await Application.Current.SavePropertiesAsync();
                            Application.Current.MainPage = new MainPage();
                            IDictionary<string, object> prop = Application.Current.Properties;
                            if (!prop.ContainsKey("username"))
                                prop.Add("username", Username);
                            else
                                prop["username"] = Username;
                            if (!prop.ContainsKey("customerID"))
                                prop.Add("customerID", CustomerID);
                            else
                                prop["customerID"] = CustomerID;

                            MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                            return;
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", "Invalid OTP", "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Error", ex.Message.ToString(), "OK");
            }
        }
        /// <summary>
        /// Sends "Cancel", then "hideResend" after a 100 ms pause, so the two messages always
        /// arrive in that order.
        /// </summary>
        protected async Task ExecuteCancelCommand()
        {

            MessagingCenter.Send<LoginViewModel>(this, "Cancel");
            await Task.Delay(100);
            MessagingCenter.Send<LoginViewModel>(this, "hideResend");


        }
        /// <summary>
        /// Issues a new code on the channel chosen at login: Authenticationlbl "Email" or "SMS",
        /// lowercased, gives "email" or "sms". GOtp is replaced before sending, so the earlier code
        /// no longer matches in Verify. TotalSec is reloaded from Timerexpiry with the same "120"
        /// fallback, and a new countdown is started.
        /// </summary>
        protected async Task ExecuteResendCommand()
        {
            string otp;
            string expirytimetwofa;
            string errmsg;
            string typedata;
            Boolean sendstatus;
            Boolean updatestatus;
            int myRandomNo = NextSecureNumber(100000, 999999);
            otp = myRandomNo.ToString("D6");
            expirytimetwofa = Convert.ToString(App.ServiceManager.GetConfigValueModule("Timerexpiry", "CM"));
            if (expirytimetwofa == "" || expirytimetwofa == "0" || expirytimetwofa == null)
            {
                TotalSec = 120;
                expirytimetwofa = "120";
            }
            TotalSec = Convert.ToInt32(expirytimetwofa);
            GOtp = otp;
            typedata = Authenticationlbl.ToLower();
            errmsg = "";
            // As at login, a non-empty errmsg is shown as an alert but the countdown still starts.
            App.ServiceManager.SendOTPTwoFAEmail(GOtp, username, expirytimetwofa, ref errmsg, typedata, out sendstatus, out updatestatus);
            if (errmsg != "")
            {
                await Application.Current.MainPage.DisplayAlert("Error", errmsg, "OK");
            }
            TimerStartEmail(typedata);
        }
        /// <summary>
        /// Resumes after the ADFS page. With the second factor on, it only sends "Authentication"
        /// and creates no code itself. Otherwise it saves the session from the customer row and
        /// opens MainPage.
        /// </summary>
        protected async Task ExecuteContinueCommand()
        {
            try
            {
                MessagingCenter.Send<LoginViewModel>(this, "ContinueClick");
                string checkTwoFAEnabled = App.ServiceManager.GetConfigValueModule("2FARequired", "CM");
                if (checkTwoFAEnabled.Trim().ToUpper() == "L")
                {
                    MessagingCenter.Send<LoginViewModel>(this, "Authentication");
                }
                else
                {
                    DataSet geturl = await App.ServiceManager.GetServiceUrlAsync(customerID);

                    // Rows[0] is read without a count check, so a missing customer row throws and
                    // is reported by the catch below.
                    string baseurl = geturl.Tables[0].Rows[0]["TMSAPP_WS_URL"].ToString().Trim();

                    Application.Current.Properties["username"] = username;
                    // The ADFS route has no password bytes either, so SetUserDetails supplies the
                    // stored "password" value for the current username.
                    Application.Current.Properties["password"] = App.ServiceManager.SetUserDetails(username);
                    Application.Current.Properties["customerID"] = customerID;
                    Application.Current.Properties["baseURL"] = baseurl;
                    await Application.Current.SavePropertiesAsync();
                    Application.Current.MainPage = new MainPage();
                    IDictionary<string, object> prop = Application.Current.Properties;
                    if (!prop.ContainsKey("username"))
                        prop.Add("username", Username);
                    else
                        prop["username"] = Username;
                    if (!prop.ContainsKey("customerID"))
                        prop.Add("customerID", CustomerID);
                    else
                        prop["customerID"] = CustomerID;

                    MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                }
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
                MessagingCenter.Send<LoginViewModel>(this, "endLogin");
            }
        }

        /// <summary>
        /// True once the user's name is read from the profile; on any failure it says so, ends
        /// the login and returns false.
        /// </summary>
        public async Task<bool> AzureADLogin()
        {
            // Reads the same SSO settings row as ExecuteLoginCommand. A missing row or a flag
            // other than "Y" tells the user SSO is off.
            try
            {
                DataSet ds = new DataSet();
                ds = App.ServiceManager.GetADFS_SSOParameters();
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataRow drow = ds.Tables[0].Rows[0];

                    // The profile service comes from the GraphResourceURI setting, a public site when it is absent.
                    String GraphResourceURI = ConfigurationManager.AppSettings["GraphResourceURI"] ?? "https://graph.microsoft.com";
                    if (drow["ADFS_SSO_ENABLED"].ToString().Trim() == "Y")
                    {
                        string clientID, tenantURL, returnURL;
                        clientID = drow["AZURE_APPID"].ToString().Trim();
                        tenantURL = drow["AZURE_TENANT_URL"].ToString().Trim();
                        returnURL = drow["AZURE_RETURN_URL"].ToString().Trim();

                        // The authenticator comes from DependencyService as a shared instance, so
                        // the platform project must register an AzureAuthenticator implementation
                        // for this call to succeed.
                        var auth = DependencyService.Get<AzureAuthenticator>(DependencyFetchTarget.GlobalInstance);
                        // The same Graph address serves as the token's resource and as the base of
                        // the profile request, so the token is issued for the service that
                        // RefreshUserDataAsync calls.
                        AuthenticationResult authenticationResult = await auth.Authenticate(tenantURL, GraphResourceURI, clientID, returnURL);

                        if (authenticationResult != null)
                        {
                            // The token result is stored on App before the profile call, and it
                            // stays there even if that call then fails.
                            App.AuthenticationResult = authenticationResult;
                            return await RefreshUserDataAsync(
                                  App.AuthenticationResult.AccessToken,
                                  GraphResourceURI);
                        }
                        // A null result shows this alert and then falls through to the final
                        // return false.
                        await Application.Current.MainPage.DisplayAlert("Authentication Failed AzureAD", "Azure AD sign-in did not complete.", "OK");
                        MessagingCenter.Send<LoginViewModel>(this, "endLogin");

                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", "ADFS / Azure AD is not enabled. Please check with your adminstrator.", "OK");
                        MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                        return false;
                    }
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "ADFS / Azure AD is not enabled. Please check with your adminstrator.", "OK");
                    MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                    return false;
                }



            }
            catch (Exception ex)
            {

                await Application.Current.MainPage.DisplayAlert("Authentication Failed AzureAD", ex.Message, "OK");
                MessagingCenter.Send<LoginViewModel>(this, "endLogin");


            }
            return false;
        }

        /// <summary>
        /// Sends GET /v1.0/me under the Graph address with the bearer token and reads
        /// userPrincipalName from the JSON reply. A reply without that field throws, and
        /// AzureADLogin's catch turns that into an alert.
        /// </summary>
        public async Task<bool> RefreshUserDataAsync(string token, string GraphResourceURI)
        {
            HttpClient httpClient = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, GraphResourceURI + "/v1.0/me");
            request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", token);
            HttpResponseMessage response = await httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                string userid  = JObject.Parse(content)["userPrincipalName"].ToString();
                string usernameWithoutDomain;
                // The test is true when an "@" exists. The part before the first "@" becomes
                // username, so "user1@domain" gives "user1", while a value with no "@" is used
                // whole.
                if ((userid.IndexOf("@") + 1) > 0)
                {
                    usernameWithoutDomain = userid.Substring(0, userid.IndexOf("@") + 1 - 1);
                }
                else
                {
                    usernameWithoutDomain = userid; ;
                }

                username = usernameWithoutDomain;
                return true;

            }
            else
            {
                // On a failed status the raw response body becomes the alert text, followed by
                // "endLogin" and false.
                await Application.Current.MainPage.DisplayAlert("Something went wrong with the API call", content, "OK");
                MessagingCenter.Send<LoginViewModel>(this, "endLogin");
                return false;
            }

        }

        /// <summary>
        /// Starts a Device timer that fires every second until its callback returns false. Each
        /// tick first checks TotalSec: at zero it clears the text, alerts, sets the expiry flags,
        /// sends "hideTimer" and stops. Otherwise it queues a main-thread update that decrements
        /// TotalSec and rebuilds the text. With TotalSec at 120 the first tick shows 119 secs, and
        /// the tick after the 120th reports expiry.
        /// </summary>
        public async void TimerStartEmail(string Typeinfo)
        {
            RunTimer = true;
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {

                if (TotalSec == 0)
                {
                    TimeinSeconds = string.Empty;
                    Application.Current.MainPage.DisplayAlert("Two Factor Authentication", "OTP has expired", "Ok");
                    IsTimeExpired = true;
                    IsTimer = false;
                    IsResendOTP = true;
                    RunTimer = false;
                    MessagingCenter.Send<LoginViewModel>(this, "hideTimer");
                    // RunTimer is now false, so returning it ends the timer.
                    return RunTimer;
                }
                Device.BeginInvokeOnMainThread(() =>
                {

                    TotalSec -= 1;
                    // time.TotalSeconds equals TotalSec, so the text shows whole seconds, for
                    // example "expired in 119 secs".
                    TimeSpan time = TimeSpan.FromSeconds(TotalSec);
                    // Any channel other than "email", "sms" included, gets the mobile-number
                    // wording.
                    if (Typeinfo.ToLower() == "email")
                    {
                        TimeinSeconds = "OTP sent to your registered Email address, OTP will be expired in " + Convert.ToString(time.TotalSeconds) + " secs";
                    }
                    else
                    {
                        TimeinSeconds = "OTP sent to your registered mobile number, OTP will be expired in " + Convert.ToString(time.TotalSeconds) + " secs";
                    }

                    MessagingCenter.Send<LoginViewModel>(this, "showTimer");
                });
                // Returns RunTimer, so a TimerStopEmail call takes effect on the next tick.
                return RunTimer;
            });
        }

        public async void TimerStopEmail()
        {
            // Only the flag changes. The running timer ends at its next tick, which may still
            // decrement TotalSec once before returning false.
            RunTimer = false;
        }
        #endregion
    }
}
