/*
 * Builds the app's tabs by the signed-in user's role, asking the web service with the stored
 * username and password hash. Managers get Movements, preceded by Approval when
 * RequireApprovalForEmployee is "N". Everyone else gets Location and Clock In sharing one
 * MovementViewModel, then Mass Clock In/Out unless IsWorker reports nonWorker, then History.
 * Settings comes last in both cases, and each tab is a NavigationPage that prefers large iOS
 * titles. If any step throws, the message goes into the app properties and an error tab is added.
 */
using System;
using TMSApp.Droid;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.Helpers;
using TMSApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace TMSApp
{
    public class MainPage : TabbedPage
    {
        private readonly LocationPage lp;
        private readonly NavigationPage LocationNavPage;

        public MainPage()
        {
            BarBackgroundColor = Helpers.UI.BackgroundColour;
            try
            {
                // Set before the role queries below, which go through the same service.
                App.ServiceManager.GetTMSAppWebService().Timeout = 50000;

                bool ismanager = false;
                bool isWorker = false;
                NavigationPage ManagerEmployeeRegistrationNavPage;

                // Only the manager flag decides which set of tabs is built.
                App.ServiceManager.IsManager(User.username, User.passwordHash, out ismanager, out isWorker);
                if (ismanager == true)
                {
                    //Approvals
                    if ((App.ServiceManager.GetConfigValue("RequireApprovalForEmployee")).ToUpper() == "N")
                    {
                        // ToUpper makes the "N" check ignore case; any other value leaves out the
                        // Approval tab.
                        ManagerEmployeeRegistrationNavPage = new NavigationPage(new ApprovalPage()) { Title = "Approval", IconImageSource = "approvals.png" };
                        iOSSpecific.NavigationPage.SetPrefersLargeTitles(ManagerEmployeeRegistrationNavPage.On<iOS>(), true);
                        Children.Add(ManagerEmployeeRegistrationNavPage);
                    }

                    //Movements
                    ManagerEmployeeRegistrationNavPage = new NavigationPage(new ViewMovements()) { Title = "Movements", IconImageSource = "employees.png" };
                    iOSSpecific.NavigationPage.SetPrefersLargeTitles(ManagerEmployeeRegistrationNavPage.On<iOS>(), true);
                    Children.Add(ManagerEmployeeRegistrationNavPage);

                }
                else
                {
                    // One view model shared by LocationPage and ClockInPage, so a location chosen
                    // on the first is the one the second sees.
                    MovementViewModel model = new MovementViewModel(Navigation);
                    //Location Page
                    lp = new LocationPage(model);
                    // Kept in a field for SetLocationPage. It is the first tab here and Clock In
                    // the second, which is the order LocationPage relies on when it switches to
                    // Children[1].
                    LocationNavPage = new NavigationPage(lp) { Title = "Location", IconImageSource = "location.png" };
                    iOSSpecific.NavigationPage.SetPrefersLargeTitles(LocationNavPage.On<iOS>(), true);
                    Children.Add(LocationNavPage);

                    //Clocking in
                    ManagerEmployeeRegistrationNavPage = new NavigationPage(new ClockInPage(model)) { Title = "Clock In", IconImageSource = "clockin.png" };
                    iOSSpecific.NavigationPage.SetPrefersLargeTitles(ManagerEmployeeRegistrationNavPage.On<iOS>(), true);
                    Children.Add(ManagerEmployeeRegistrationNavPage);

                    //Mass Clock In/Out
                    App.ServiceManager.IsWorker(User.username, User.passwordHash, out bool nonWorker, out isWorker);
                    // nonWorker is the first out value of IsWorker; only when it is false is the
                    // mass clock tab added.
                    if (!nonWorker)
                    {
                        ManagerEmployeeRegistrationNavPage = new NavigationPage(new MassClockInOut()) { Title = "Mass Clock In/Out", IconImageSource = "clockin.png" };
                        iOSSpecific.NavigationPage.SetPrefersLargeTitles(ManagerEmployeeRegistrationNavPage.On<iOS>(), true);
                        Children.Add(ManagerEmployeeRegistrationNavPage);
                    }

                    //View History
                    ManagerEmployeeRegistrationNavPage = new NavigationPage(new EmployeesPage()) { Title = "History", IconImageSource = "employees.png" };
                    iOSSpecific.NavigationPage.SetPrefersLargeTitles(ManagerEmployeeRegistrationNavPage.On<iOS>(), true);
                    Children.Add(ManagerEmployeeRegistrationNavPage);
                }


                //Settings
                ManagerEmployeeRegistrationNavPage = new NavigationPage(new UserPage()) { Title = "Settings", IconImageSource = "options.png" };
                iOSSpecific.NavigationPage.SetPrefersLargeTitles(ManagerEmployeeRegistrationNavPage.On<iOS>(), true);
                Children.Add(ManagerEmployeeRegistrationNavPage);
            }
            catch (Exception ex)
            {
                // Tabs added before the failure stay; the error page is appended after them.
                Application.Current.Properties["error"] = ex.Message;
                Children.Add(new ContentPage { Content = new Label { Text = "Cannot connect to server." } });
            }

        }
        /// <summary>
        /// Switches to the Location tab; LocationNavPage is only assigned for non-managers.
        /// </summary>
        public void SetLocationPage()
        {
            CurrentPage = LocationNavPage;
        }

    }
}
