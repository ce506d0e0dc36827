/*
 * Builds the settings screen. The constructor asks App.ServiceManager whether the user is a worker
 * or a manager, and for non-workers adds a table of switches whose values are read from and
 * written to Xamarin.Essentials Preferences. Each switch handler stores its new value under a
 * single key. A Log out button clears the stored password, and optionally the username, then
 * replaces the main page with LoginPage.
 */
using System;

using Xamarin.Forms;
using Xamarin.Essentials;
using TMSApp;
using TMSApp.Helpers;

namespace TMSApp
{
    public class UserPage : BaseContentPage
    {
        readonly bool isWorker, isManager;
        public UserPage()
        {
            Title = "Settings";
            this.IconImageSource = "options.png";
            StackLayout stackLayout = new StackLayout() { Spacing = 10 };
            this.Content = stackLayout;

            // Both role checks run in the constructor, so the service is queried once per page
            // instance rather than once per appearance.
            App.ServiceManager.IsWorker(User.username, User.passwordHash, out isWorker, out var supported);
            App.ServiceManager.IsManager(User.username, User.passwordHash, out isManager, out var supportedManager);

            // Workers see only the Log out button; everyone else also gets the preference
            // switches.
            if (!isWorker)
            {
                TableView view = new TableView
                {
                    Root = new TableRoot(),
                    Intent = TableIntent.Form,
                    BackgroundColor = Color.White
                };

                TableSection section = new TableSection();

                SwitchCell rememberUser = new SwitchCell { Text = "Remember User" };
                // The handler is attached before On is set, so loading a stored true fires it and
                // writes the same value back.
                rememberUser.OnChanged += RemMeSwitch_OnChanged;
                rememberUser.On = Preferences.Get("RememberUser", true);
                section.Add(rememberUser);

                SwitchCell enableGeofence = new SwitchCell { Text = "Enable Geofencing" };
                enableGeofence.OnChanged += GeofenceSwitch_OnChanged;
                enableGeofence.On = Preferences.Get("EnableGeofence", true);
                // The geofence switch is shown read-only; its state comes only from the stored
                // preference and the checks below.
                enableGeofence.IsEnabled = false;

                var geoValue = App.ServiceManager.GetConfigValue("GlobalGeofence");
                var minDistance = App.ServiceManager.GetConfigValue("MinDistance");

                // Any GlobalGeofence value other than Y forces the preference off. With Y and a
                // MinDistance such as 50, the switch is added. With Y and a MinDistance of 0 or
                // empty, the switch is left out and the stored value is unchanged.
                if (geoValue != "Y")
                {
                    Preferences.Set("EnableGeofence", false);
                    enableGeofence.On = false;
                }
                else if (geoValue == "Y" && minDistance != "0" && minDistance != "")
                {
                    section.Add(enableGeofence);
                }

                SwitchCell logoutAfterClockIn = new SwitchCell { Text = "Logout after clock in" };
                logoutAfterClockIn.OnChanged += ClockInLogOut_OnChanged;
                // This is the only switch whose preference defaults to off when nothing is stored.
                logoutAfterClockIn.On = Preferences.Get("Logout", false);
                section.Add(logoutAfterClockIn);

                SwitchCell stayLoggedInSwitch = new SwitchCell { Text = "Stay Logged In?" };
                stayLoggedInSwitch.OnChanged += StayLoggedInSwitch_OnChanged;
                stayLoggedInSwitch.On = Preferences.Get("StayLoggedIn", true);
                section.Add(stayLoggedInSwitch);

                view.Root.Add(section);
                stackLayout.Children.Add(view);

            }
            Button logout = UI.NewButton("Log out");
            logout.Clicked += LogoutButton_Clicked;

            stackLayout.Children.Add(logout);

        }

        private void StayLoggedInSwitch_OnChanged(object sender, ToggledEventArgs e)
        {
            Preferences.Set("StayLoggedIn", e.Value);
        }

        private void ClockInLogOut_OnChanged(object sender, ToggledEventArgs e)
        {
            Preferences.Set("Logout", e.Value);
        }

        private void GeofenceSwitch_OnChanged(object sender, ToggledEventArgs e)
        {
            Preferences.Set("EnableGeofence", e.Value);
        }

        private void RemMeSwitch_OnChanged(object sender, ToggledEventArgs e)
        {
            Preferences.Set("RememberUser", e.Value);
        }

        private void LogoutButton_Clicked(object sender, EventArgs e)
        {
            // The password is always removed. The username survives unless Remember User was
            // turned off, since that preference defaults to true.
            Application.Current.Properties.Remove("password");
            if (!Preferences.Get("RememberUser", true))
            {
                Application.Current.Properties.Remove("username");
            }

            // Assigning MainPage replaces the current root page and its navigation with a new
            // login screen.
            Application.Current.MainPage = new LoginPage();
        }
    }
}
