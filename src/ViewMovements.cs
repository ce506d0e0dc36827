/*
 * Shows the movement data of one day, for all locations or a single one, fetched through an
 * event-based web service call. OnAppearing rebuilds the whole page each time and starts a load.
 * Picker and date changes start further loads with the stored location and date. Results arrive in
 * the completion handler subscribed in the constructor, which binds them to the current grid.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.Helpers;

namespace TMSApp
{
    public class ViewMovements : BaseContentPage
    {
        /// <summary>
        /// 0 stands for all locations; otherwise it holds the id of the chosen LocationData.
        /// </summary>
        private int locationSelected = 0;
        EmployeesView grid;
        LocationData[] locations;

        private DateTime dateSelected = DateTime.Now;
        public ViewMovements()
        {
            Title = "Movements";
            IconImageSource = "employees.png";
            // Subscribed once per page instance, while OnAppearing rebuilds the controls each
            // time. The handler therefore writes to whichever grid the field holds when a result
            // arrives.
            App.ServiceManager.GetTMSAppWebService().GetAllMovementDataForDayCompleted += Service_GetAllMovementDataForDayCompleted;

        }

        protected override void OnAppearing()
        {
            BindData();
            base.OnAppearing();
        }

        private void BindData()
        {
            StackLayout layout = new StackLayout { Spacing = 5 };
            Content = layout;
            Picker picker = new Picker { Title = "Location" };
            // Picker index 0 is All Locations, so the location at array position i sits at picker
            // index i + 1.
            locations = App.ServiceManager.GetLocations();
            picker.Items.Add("All Locations");
            foreach (LocationData p in locations)
            {
                picker.Items.Add(p.name);
            }

            layout.Children.Add(picker);
            // Set before the handler is attached, so this selection does not start a load.
            // BindEmployeeGrid below starts it, for the location and day the controls show.
            picker.SelectedIndex = 0;
            locationSelected = 0;
            picker.SelectedIndexChanged += SelectLocation_SelectedIndexChanged;

            DatePicker datePicker = new DatePicker();
            datePicker.Date = DateTime.Now;
            dateSelected = datePicker.Date;
            datePicker.DateSelected += DatePicker_DateSelected;
            layout.Children.Add(UI.LabelForEntry(datePicker, "Day"));

            grid = new EmployeesView { };

            layout.Children.Add(new ScrollView { Content = grid });

            BindEmployeeGrid();
        }

        private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            dateSelected = e.NewDate;
            BindEmployeeGrid();
        }

        private void SelectLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            int index = ((Picker)sender).SelectedIndex;


            if (index == 0)
            {
                locationSelected = 0;
            }
            else
            {
                // Example: picker index 3 maps to locations[2].id.
                locationSelected = locations[index - 1].id;
            }
            BindEmployeeGrid();
        }

        private void BindEmployeeGrid()
        {
            grid.SetBusy();
           
            // Returns without waiting; the result comes back through the completion event
            // subscribed in the constructor.
            App.ServiceManager.GetAllMovementDataForDayAsync(TMSApp.Helpers.User.username, TMSApp.Helpers.User.passwordHash, dateSelected, true, locationSelected, true);
        }

        private void Service_GetAllMovementDataForDayCompleted(object sender, GetAllMovementDataForDayCompletedEventArgs e)
        {
            ActivityIndicator activity = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = true,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 100,
                Color = Color.Red
            };
            // Each completion passes a new indicator to the grid; a failed call binds no rows and
            // says why.
            if (e.Error != null)
            {
                DisplayAlert("Error", e.Error.Message, "OK");
            }
            // Reading e.Result after a failed event-based call throws, hence the empty array. The
            // alert is not awaited, so the grid is bound while it shows.
            grid.BindData(e.Error == null ? e.Result : new MovementData[0], activity);
        }
    }
}
