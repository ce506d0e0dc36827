/*
 * Shows a history screen listing one day's movements. OnAppearing builds a date picker, a spinner
 * and an EmployeesView grid. BindData then checks connectivity, fetches that day's MovementData
 * from App.ServiceManager, and hands the array and the spinner to the grid. Picking another date
 * stores it in dateSelected and reloads. The spinner starts visible, and this page hides it on its
 * error paths.
 */
using System;
using TMSApp;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.Helpers;
using Xamarin.Forms;

namespace TMSApp
{
    public class EmployeesPage : BaseContentPage
    {
        ActivityIndicator Indicator;
        EmployeesView grid;
        /// <summary>
        /// The day passed to the service; it is reset to today each time the page appears.
        /// </summary>
        DateTime dateSelected = DateTime.Now;
        public EmployeesPage()
        {
            Title = "History";
            this.IconImageSource = "employees.png";
        }

        void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            dateSelected = e.NewDate;
            BindData();
        }

        async protected override void OnAppearing()
        {
            // The layout is built anew each time the page appears, so the date returns to today
            // after navigating back.
            base.OnAppearing();

            StackLayout stackLayout = new StackLayout() { Spacing = 3, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };

            var Date = new DatePicker();

            Date.Date = DateTime.Now;

            stackLayout.Children.Add(Date.LabelForEntry("Date"));

            Indicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = true,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 100,
                Color = Color.Red
            };

            stackLayout.Children.Add(Indicator);

            grid = new EmployeesView();

            stackLayout.Children.Add(grid);

            Content = new ScrollView
            {
                Content = stackLayout,
            };

            // The handler is subscribed only after the initial date is set, so that assignment
            // starts no load; the explicit BindData below does the first fetch.
            Date.DateSelected += DatePicker_DateSelected;

            dateSelected = Date.Date;
            BindData();
        }

        /// <summary>
        /// Async void: a failed service call is shown here and stops the spinner. The indicator is
        /// handed to the grid, which is then responsible for hiding it once data is bound.
        /// </summary>
        public async void BindData()
        {
            await App.CheckConnection();
            // IsNetworkAccessing is read only after CheckConnection has been awaited.
            if (App.IsNetworkAccessing)
            {
                try
                {
                    // Loads movements for the single selected day; the grid receives whatever the
                    // service returns, together with the spinner.
                    MovementData[] movements = await App.ServiceManager.GetMovementDataForDay(User.username, User.passwordHash, dateSelected, true, 0, false);

                    grid.BindData(movements, Indicator);
                }
                catch (Exception ex)
                {
                    // The alert is awaited before the spinner is hidden, so the spinner stays
                    // visible while the message is open.
                    await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
                    Indicator.IsRunning = false;
                    Indicator.IsVisible = false;
                }
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Error", "No internet connection", "OK");
                Indicator.IsRunning = false;
                Indicator.IsVisible = false;
            }

        }
        
    }
}
