/*
 * Builds the sign-in screen in code and binds its inputs and buttons to a LoginViewModel created
 * for this page. The page then acts only on messages from that view model, switching which
 * controls are visible. The states are credential entry, one-time-code verification with an
 * optional countdown and resend button, and an embedded web sign-in with a Continue button. The
 * constructor fills in the saved customer ID and username from Application.Current.Properties and
 * loads any stored logout URL into a hidden web view. It then starts a store version check without
 * awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using TMSApp.ViewModels;
using Xamarin.Essentials;
using TMSApp.Helpers;

namespace TMSApp
{
    public class LoginPage : BaseContentPage
    {
        /// <summary>
        /// StartLogin shows this spinner and hides the Sign In button; EndLogin and FailedLogin
        /// swap them back.
        /// </summary>
        ActivityIndicator activity;
        Button button;
        Button OTPbutton;
        Button Cancelbutton;
        Button Resendbutton;
        Label Authlbl;
        public Label AuthlblInfo;
        public Label TimeSeconds;
        public Entry OTP;
        public Entry customerID;
        public Entry username;
        public Entry password;
        /// <summary>
        /// webv shows the page at the view model's ADFSUrl during the Continue step and is later
        /// read by script; webvTemp is never made visible and only loads the stored logout URL.
        /// </summary>
        public WebView webv;
        public WebView webvTemp;
        public Button ContinueButton;

        public LoginPage()
        {
            // Each subscription accepts only messages whose sender is a LoginViewModel, and passes
            // that sender in, which is how the handlers read Authenticationlbl, ADFSUrl and
            // TimeinSeconds.
            MessagingCenter.Subscribe<LoginViewModel>(this, "failedLogin", FailedLogin);
            MessagingCenter.Subscribe<LoginViewModel>(this, "startLogin", StartLogin);
            MessagingCenter.Subscribe<LoginViewModel>(this, "endLogin", EndLogin);
            MessagingCenter.Subscribe<LoginViewModel>(this, "Authentication", ShowAuthentication);
            MessagingCenter.Subscribe<LoginViewModel>(this, "Cancel", CancelAuthentication);
            MessagingCenter.Subscribe<LoginViewModel>(this, "Continue", ContinueAuthentication);
            MessagingCenter.Subscribe<LoginViewModel>(this, "ContinueClick", ContinueClickAuthentication);
            MessagingCenter.Subscribe<LoginViewModel>(this, "hideTimer", hideTimer);
            MessagingCenter.Subscribe<LoginViewModel>(this, "showTimer", ShowTimer);
            MessagingCenter.Subscribe<LoginViewModel>(this, "hideResend", hideResend);

            // The SetBinding calls below use string paths that resolve against this view model; a
            // misspelled path is not caught at compile time and simply leaves the control unbound.
            BindingContext = new LoginViewModel(Navigation);

            // Children are stacked in the order they are added, so the add order below is the
            // on-screen order.
            var layout = new StackLayout();

            var image = new Image
            {
                Source = "hriqlogo.png",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Center
            };

            layout.Children.Add(image);
            var titleLbl = new Label
            {
                Text = "Mobile Timeclock Application",
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                VerticalOptions=LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment=TextAlignment.Center
            };
            layout.Children.Add(titleLbl);
            customerID = UI.NewEntry("Customer ID");
            customerID.SetBinding(Entry.TextProperty,
                "CustomerID");
            customerID.VerticalOptions = LayoutOptions.Start;
            customerID.HorizontalOptions = LayoutOptions.FillAndExpand;
            layout.Children.Add(customerID);
            username = UI.NewEntry("Username");
            username.SetBinding(Entry.TextProperty,
                "Username");
            username.VerticalOptions = LayoutOptions.Start;
            username.HorizontalOptions = LayoutOptions.FillAndExpand;
            layout.Children.Add(username);
            password = UI.NewEntry("Password");
            password.IsPassword = true;
            password.SetBinding(Entry.TextProperty,
                "Password");
            password.VerticalOptions = LayoutOptions.Start;
            password.HorizontalOptions = LayoutOptions.FillAndExpand;
            layout.Children.Add(password);
            // IsRunning is already true, so toggling IsVisible alone is enough to show a spinning
            // indicator.
            activity = new ActivityIndicator
            {
                IsVisible = false,
                IsRunning = true,
                HeightRequest = 100
            };
            activity.VerticalOptions = LayoutOptions.CenterAndExpand;
            activity.HorizontalOptions = LayoutOptions.FillAndExpand;
            layout.Children.Add(activity);

            button = UI.NewButton("Sign In");
            button.VerticalOptions = LayoutOptions.CenterAndExpand;
            button.HorizontalOptions = LayoutOptions.FillAndExpand;
            button.SetBinding(Button.CommandProperty,
                "LoginCommand");
            layout.Children.Add(button);
            webv = new WebView
            {
                HeightRequest = 300,
                WidthRequest = 400
            };
            layout.Children.Add(webv);

            webvTemp = new WebView
            {
                HeightRequest = 300,
                WidthRequest = 400
            };
            layout.Children.Add(webvTemp);
            ContinueButton = UI.NewButton("Continue");
            ContinueButton.VerticalOptions = LayoutOptions.CenterAndExpand;
            ContinueButton.SetBinding(Button.CommandProperty,
                "ContinueCommand");
            layout.Children.Add(ContinueButton);
            AuthlblInfo = UI.LabelForEntry("Google Authenticator");
            layout.Children.Add(AuthlblInfo);
            OTP = UI.NewEntry("OTP");
            OTP.SetBinding(Entry.TextProperty,
                "OTP");
            OTP.VerticalOptions = LayoutOptions.Start;
            OTP.HorizontalOptions = LayoutOptions.FillAndExpand;
            layout.Children.Add(OTP);

            OTPbutton = UI.NewButton("Verify");
            OTPbutton.VerticalOptions = LayoutOptions.CenterAndExpand;
            OTPbutton.SetBinding(Button.CommandProperty,
                "VerifyCommand");
            layout.Children.Add(OTPbutton);
            Cancelbutton = UI.NewButton("Cancel");
            Cancelbutton.VerticalOptions = LayoutOptions.CenterAndExpand;
            Cancelbutton.SetBinding(Button.CommandProperty,
                "CancelCommand");
            layout.Children.Add(Cancelbutton);

            Resendbutton = UI.NewButton("Resend OTP");
            Resendbutton.VerticalOptions = LayoutOptions.CenterAndExpand;
            Resendbutton.SetBinding(Button.CommandProperty,
                "ResendCommand");
            layout.Children.Add(Resendbutton);
            // Starts empty; ShowTimer fills it with the view model's TimeinSeconds text.
            TimeSeconds = UI.LabelForEntry("");
            TimeSeconds.TextColor = Color.Red;
            layout.Children.Add(TimeSeconds);
            Content = new ScrollView { Content = layout };
            // After this block only the logo, title, the three credential entries and Sign In are
            // visible; the spinner is hidden by its initializer.
            AuthlblInfo.IsVisible = false;
            OTP.IsVisible = false;
            OTPbutton.IsVisible = false;
            Cancelbutton.IsVisible = false;
            webv.IsVisible = false;
            webvTemp.IsVisible = false;
            ContinueButton.IsVisible = false;
            TimeSeconds.IsVisible = false;
            Resendbutton.IsVisible = false;
            // Each stored value is cast to string, so a value of another type under these keys
            // would throw InvalidCastException.
            IDictionary<string, object> properties = Application.Current.Properties;
            // RememberUser defaults to true when it has never been set, so the username is
            // restored unless the preference was stored as false. The customer ID is restored
            // regardless of this preference.
            bool IsRemember = Preferences.Get("RememberUser", true);
            if (IsRemember && properties.ContainsKey("username") && (string)properties["username"] != string.Empty)
            {
                username.Text = (string)properties["username"];
            }
            if (properties.ContainsKey("customerID") && (string)properties["customerID"] != string.Empty)
            {
                customerID.Text = (string)properties["customerID"];
            }
            if (properties.ContainsKey("ADFS_SSO_LOGOUT_URL") && (string)properties["ADFS_SSO_LOGOUT_URL"] != string.Empty)
            {
                // Setting Source makes the hidden WebView request this URL even though the view is
                // never shown.
                webvTemp.Source = (string)properties["ADFS_SSO_LOGOUT_URL"];
            }
            // GetAppVersionNumber is async void and is not awaited, so the constructor returns
            // before the check finishes.
            GetAppVersionNumber();
        }
        void StartLogin(LoginViewModel obj)
        {
            activity.IsVisible = true;
            button.IsVisible = false;
        }
        void EndLogin(LoginViewModel obj)
        {
            activity.IsVisible = false;
            button.IsVisible = true;
        }
        /// <summary>
        /// Sign In is restored so the user can retry; the entries keep what was typed.
        /// </summary>
        void FailedLogin(LoginViewModel obj)
        {
            DisplayAlert("Login Failed", "Invalid username or password.", "OK");
            activity.IsVisible = false;
            button.IsVisible = true;
        }

        /// <summary>
        /// Switches to the one-time-code step. The credential entries are hidden but not cleared,
        /// and the label's placeholder text is replaced with the view model's Authenticationlbl.
        /// </summary>
        void ShowAuthentication(LoginViewModel obj)
        {
            activity.IsVisible = false;
            Cancelbutton.IsVisible = true;
            AuthlblInfo.IsVisible = true;
            OTP.IsVisible = true;
            OTPbutton.IsVisible = true;
            button.IsVisible = false;
            customerID.IsVisible = false;
            password.IsVisible = false;
            username.IsVisible = false;
            AuthlblInfo.Text = obj.Authenticationlbl;
            webv.IsVisible = false;
            ContinueButton.IsVisible = false;
        }
        /// <summary>
        /// Returns the page to its initial credential state. Entry.Text binds two-way by default,
        /// so clearing these entries also clears the bound view model properties. The sender's
        /// TimerStopEmail is called before the timer and resend controls are hidden.
        /// </summary>
        void CancelAuthentication(LoginViewModel obj)
        {
            activity.IsVisible = false;
            Cancelbutton.IsVisible = false;
            AuthlblInfo.IsVisible = false;
            OTP.IsVisible = false;
            OTPbutton.IsVisible = false;
            button.IsVisible = true;
            customerID.IsVisible = true;
            password.IsVisible = true;
            username.IsVisible = true;
            AuthlblInfo.Text = "";
            customerID.Text = "";
            username.Text = "";
            password.Text = "";
            OTP.Text = "";
            webv.IsVisible = false;
            ContinueButton.IsVisible = false;
            obj.TimerStopEmail();
            Resendbutton.IsVisible = false;
            TimeSeconds.IsVisible = false;
        }
        /// <summary>
        /// Web sign-in state: only webv, Continue and Cancel remain visible, and webv navigates to
        /// the sender's ADFSUrl.
        /// </summary>
        void ContinueAuthentication(LoginViewModel obj)
        {
            activity.IsVisible = false;
            Cancelbutton.IsVisible = true;
            AuthlblInfo.IsVisible = false;
            OTP.IsVisible = false;
            OTPbutton.IsVisible = false;
            button.IsVisible = false;
            customerID.IsVisible = false;
            password.IsVisible = false;
            username.IsVisible = false;
            webv.IsVisible = true;
            ContinueButton.IsVisible = true;
            webv.Source = obj.ADFSUrl;
            TimeSeconds.IsVisible = false;
        }
        /// <summary>
        /// Reads the value of the element with id 'hdUserID' from the page loaded in webv. The
        /// result goes to the view model's Username, which the bound username entry then shows. The
        /// local variable hides the username field.
        /// </summary>
        async void ContinueClickAuthentication(LoginViewModel obj)
        {
            var username = await webv.EvaluateJavaScriptAsync("document.getElementById('hdUserID').value;");
            obj.Username = username;
        }

        /// <summary>
        /// Resend stays hidden while a countdown is shown; hideTimer reverses this, and hideResend
        /// hides both.
        /// </summary>
        void ShowTimer(LoginViewModel obj)
        {
            TimeSeconds.IsVisible = true;
            TimeSeconds.Text = obj.TimeinSeconds;
            Resendbutton.IsVisible = false;
        }
        void hideTimer(LoginViewModel obj)
        {
            TimeSeconds.IsVisible = false;
            TimeSeconds.Text = "";
            Resendbutton.IsVisible = true;
        }

        void hideResend(LoginViewModel obj)
        {
            TimeSeconds.IsVisible = false;
            TimeSeconds.Text = "";
            Resendbutton.IsVisible = false;
        }

        /// <summary>
        /// Compares App.VersionCode with the value the service returns for a platform-specific key.
        /// Any difference counts as an update, not only a newer server value; for example a local
        /// "13" against a server "12" still alerts. An empty server value skips the alert.
        /// </summary>
        async void GetAppVersionNumber()
        {
            if (App.OSName == "Andriod")
            {
                var mobileappVersionNo = App.VersionCode;
                // IsNetworkAccessing is read right after CheckConnection is awaited; when it is
                // false the check ends silently.
                await App.CheckConnection();
                if (App.IsNetworkAccessing)
                {
                    var versionNo = await App.ServiceManager.GetAppVersionsAsync("TimeClockAversion");
                    if (mobileappVersionNo != versionNo && versionNo != "")
                    {
                        await DisplayAlert("Version Info", "Updates are available. Please update from Play store.", "Ok");
                        // Runs only after the alert is dismissed, because DisplayAlert is awaited.
                        Device.OpenUri(
                            new Uri("https://play.google.com/store/apps/details?id=com.BRAVARIA.TimeClock"));
                    }
                }
            }
            else if (App.OSName == "IOS")
            {
                var mobileversionNo = App.VersionCode;
                await App.CheckConnection();
                if (App.IsNetworkAccessing)
                {
                    // Same steps as the first branch with the "TimeClockIversion" key; an OSName
                    // matching neither literal skips the check entirely.
                    var versionNo = await App.ServiceManager.GetAppVersionsAsync("TimeClockIversion");
                    if (mobileversionNo != versionNo && versionNo != "")
                    {
                        await DisplayAlert("Version Info", "Updates are available. Please update from App store.", "Ok");
                        Device.OpenUri(
                            new Uri("https://apps.apple.com/in/app/BravaRiaTimeClock/id1595458495"));
                    }
                }
            }
        }

    }
}
