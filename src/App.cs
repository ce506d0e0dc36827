/*
 * Decides the first page when the app starts, using the StayLoggedIn preference and the values
 * kept in Application.Properties. It also offers a static connectivity probe. Static members hold
 * state shared across pages, chiefly ServiceManager, through which the pages shown here reach the
 * web service.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using TMSApp.Helpers;
using Xamarin.Essentials;
using System.Net;
using System.Configuration;

namespace TMSApp
{
    public class App : Application
    {
        public static string VersionCode { get; set; } = string.Empty;
        public static string VersionName { get; set; } = string.Empty;
        public static string OSName { get; set; } = string.Empty;

        public static AuthenticationResult AuthenticationResult = null;
        /// <summary>
        /// Every page reaches the service through App.ServiceManager. The constructor configures it
        /// with the saved base URL before the main page is built.
        /// </summary>
        public static ServiceManager ServiceManager { get; set; }

        public App()
        {
           
            try
            {
                // Preferences.Get falls back to true, so a user who never set StayLoggedIn is
                // treated as staying logged in.
                if (Preferences.Get("StayLoggedIn", true))
                {
                    // All four saved keys must be present to skip login; if any one is missing,
                    // the login page is shown.
                    if (Properties.ContainsKey("customerID") && Properties.ContainsKey("username") && Properties.ContainsKey("password") && Properties.ContainsKey("baseURL"))
                    {
                        ServiceManager.SetTMSAppWebService((string)Application.Current.Properties["baseURL"]);
                        MainPage = new MainPage();
                        // A stored error key sends the user back to login and drops the saved
                        // username and password, while customerID and baseURL are kept.
                        if (Properties.ContainsKey("error"))
                        {
                            Application.Current.Properties.Remove("password");
                            Application.Current.Properties.Remove("error");
                            Application.Current.Properties.Remove("username");
                            MainPage = new LoginPage();
                        }
                    }
                    else
                    {
                        MainPage = new LoginPage();
                    }
                }
                else
                {
                    MainPage = new LoginPage();
                }
            }
            catch (Exception ex)
            {
                // Any failure while restoring the session, such as casting a non-string baseURL,
                // ends on the login page.
                MainPage = new LoginPage();
            }
        }

        public static bool IsNetworkAccessing { get; set; }

        /// <summary>
        /// Probes the ConnectionProbeUrl setting's address, a public site when it is absent. Any
        /// exception, including a timeout, counts as offline.
        /// IsNetworkAccessing keeps the last result.
        /// </summary>
        public static async Task<bool> CheckConnection()
        {
            var request = WebRequest.Create(ConfigurationManager.AppSettings["ConnectionProbeUrl"] ?? "http://www.microsoft.com/");
            // Timeout is in milliseconds, so the probe waits up to 20 seconds.
            request.Timeout =20000;

            try
            {
                // Only getting a response matters, and it is disposed at once. An HTTP error
                // status also arrives as a WebException and so counts as offline.
                using (var response = await request.GetResponseAsync())
                {

                    IsNetworkAccessing = true;
                    return true;
                }

            }
            catch (Exception)
            {
                IsNetworkAccessing = false;
                return false;
            }


        
        }

        protected override void OnStart()
        {

        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
