/*
 * Lets a user set clock-in and clock-out times for all employees at one location and date, then
 * sends them in one web service call. The constructor builds the controls and loads the user's
 * locations synchronously. Changing location or date, or pressing Set Time for All, calls
 * BindData, which fetches the location's employees for the date and has the grid show them with
 * the given default times. Submit reads the grid's rows, checks them, turns each row into a
 * clock-in record and a clock-out record, and passes the array to AddUpdateMassClockinOut. The
 * locations array and the picker's items stay aligned, so the selected index picks the
 * LocationData.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using TMSApp.Droid.TMSAppWebService;
using System.Linq;
using Plugin.Geolocator;
using TMSApp.Helpers;
using TMSApp.ViewModels;

namespace TMSApp
{
    public class MassClockInOut : BaseContentPage
    {

        private readonly MovementViewModel model;

        public Picker selectLocation;
        public Button BtnSubmit;
        public TimePicker datePickerIn;
        public TimePicker datePickerOut;
        public DatePicker datePicker;
        /// <summary>
        /// Refreshed from the date picker at every BindData, so on submit it is the date the grid
        /// was last loaded for.
        /// </summary>
        private DateTime dateSelected = DateTime.Today;
        /// <summary>
        /// Filled in picker order, so the picker's SelectedIndex indexes this array directly.
        /// </summary>
        public LocationData[] locations;
        ActivityIndicator indicator;
        EmployeesView grid;

        public MassClockInOut()
        {
            Title = "Clock In/Out";
            IconImageSource = "clockin.png";
            var layout = new StackLayout{Spacing=3 ,HorizontalOptions = LayoutOptions.FillAndExpand,VerticalOptions=LayoutOptions.FillAndExpand };
          
           
            selectLocation = new Picker { Title = "Location", FontSize = 20, FontFamily = "Helvetica", HeightRequest = 50 };
           
            // Loaded synchronously while the page is built; an exception here is not caught and
            // stops construction.
            locations = App.ServiceManager.GetUserLocations(TMSApp.Helpers.User.username);
            foreach (LocationData p in locations)
            {
                selectLocation.Items.Add(p.name);
            }

            var point = CrossGeolocator.Current;



            layout.Children.Add(TMSApp.Helpers.UI.LabelForEntry(selectLocation, "Location", 150));

            datePicker = new DatePicker();
            datePicker.Date = DateTime.Now;
            // Only dates from 30 days ago up to today can be chosen.
            datePicker.MinimumDate = DateTime.Today.AddDays(-30);
            datePicker.MaximumDate = DateTime.Today;
            layout.Children.Add(UI.LabelForEntry(datePicker, "Date"));

            datePickerIn = new TimePicker();
            datePickerIn.Format = "HH:mm";
            layout.Children.Add(UI.LabelForEntry(datePickerIn, "Set Time in for All"));

            datePickerOut = new TimePicker();
            datePickerOut.Format = "HH:mm";
            layout.Children.Add(UI.LabelForEntry(datePickerOut, "Set Time Out for All"));

            var buttonLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 5
            };
            // BtnSubmit is assigned twice. After the second assignment the field refers to the
            // Submit button, and the Set Time for All button is held only by buttonLayout.
            BtnSubmit = UI.NewButton("Set Time for All");
            BtnSubmit.Clicked += MassBtnSubmit_Clicked;
            BtnSubmit.WidthRequest = 120;
            BtnSubmit.HorizontalOptions = LayoutOptions.Center;
            buttonLayout.Children.Add(BtnSubmit);

            BtnSubmit = UI.NewButton("Submit");
            BtnSubmit.WidthRequest = 80;
            BtnSubmit.HorizontalOptions = LayoutOptions.Center;
            BtnSubmit.Clicked += BtnSubmit_Clicked;
            buttonLayout.Children.Add(BtnSubmit);



            layout.Children.Add(buttonLayout);
            // Created running but hidden. BindData shows it while employees load, hides it on a
            // failed load, and otherwise hands it to the grid.
            indicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 100,
                Color = Color.Red
            };
            layout.Children.Add(indicator);
            grid = new EmployeesView();

            layout.Children.Add(grid);

            Content = new ScrollView
            {
                Content = layout
            };
            // A later date change reloads the grid with zero times, replacing anything entered in
            // it.
            datePicker.DateSelected += DatePicker_DateSelected;

            grid.IsVisible = false;
            // With exactly one location, it is preselected and the grid loads for that location
            // with zero times, once: the picker's handler is attached afterwards.
            if ( locations.Length==1)
            {
                selectLocation.SelectedIndex = 0;
                dateSelected = DateTime.Today;
                BindData("00:00", "00:00");
                grid.IsVisible = true;
            }
            selectLocation.SelectedIndexChanged += SelectLocation_SelectedIndexChanged;
        }

        /// <summary>
        /// e.NewDate is stored here, though BindData reads datePicker.Date again and overwrites it
        /// with the same date.
        /// </summary>
        private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            dateSelected = e.NewDate;
            BindData("00:00", "00:00");
            grid.IsVisible = true;
        }

        protected async override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Reloads for the new location with zero times; BindData reads the selection from the
        /// picker itself.
        /// </summary>
        private void SelectLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            int locationId = locations[selectLocation.SelectedIndex].id;
            BindData("00:00", "00:00");
            grid.IsVisible = true;
        }

        /// <summary>
        /// Validates every grid row before sending anything. A failed check or a cancelled
        /// confirmation returns with nothing sent, and the service is called once for all rows.
        /// With no row list in the grid the click does nothing.
        /// </summary>
        private async void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            string ErrorMsg = "";
            if (selectLocation.SelectedIndex < 0)
            {
                await Application.Current.MainPage.DisplayAlert("Warning", "Please Select Location", "OK");
                return;
            }
            else
            {
                List<EmployeesForLocationList> result = new List<EmployeesForLocationList>();
                if (grid.EmployeesForLocationList != null)
                {
                    try
                    {
                        foreach (EmployeesForLocationList list in grid.EmployeesForLocationList)
                        {
                            bool IsNextDays = false;
                            // DateToString maps a null time to 00:00, so a row whose times are
                            // both missing or at midnight needs remarks. Remarks is compared with
                            // the empty string, so only an empty string counts as no remarks.
                            if (DateToString(list.ClockIn, "HH:mm") == "00:00" && DateToString(list.ClockOut, "HH:mm") == "00:00" && list.Remarks == "")
                            {
                                await Application.Current.MainPage.DisplayAlert("Warning", "Please Enter Clock In/Out (or) Remarks for " + list.EmployeeName,  "OK");
                                return;
                            }
                            else
                            {
                                // The comparison is on the whole DateTime values and is false when
                                // either is null. Example: in 22:00 and out 06:00 asks for
                                // confirmation, while an out time of 00:00 skips the prompt.
                                if (list.ClockIn > list.ClockOut && DateToString(list.ClockOut, "HH:mm") != "00:00")
                                {
                                    var confirmation = await Application.Current.MainPage.DisplayAlert("Confirmation", "Timeout is earlier than TimeIn. In this scenario system will consider time out to be on the next day. " + list.EmployeeName, "Confirm", "Cancel");
                                    if (!confirmation)
                                    {
                                        return;
                                    }
                                }
                                // Unlike the prompt, this flag is set even when the out time is
                                // 00:00. So in 09:00 with out 00:00 marks the clock-out record as
                                // next day without asking.
                                if (list.ClockIn > list.ClockOut)
                                {
                                    IsNextDays = true;
                                }
                                // Each row yields two records: a clock-in with LogType 1 and
                                // IsNextDay false, then a clock-out with LogType 2. Three rows
                                // therefore give six records. Location id and coordinates come
                                // from the selected LocationData, not from the device.
                                EmployeesForLocationList loc = new EmployeesForLocationList()
                                {
                                    EmpCode = list.EmpCode,
                                    EmployeeName = list.EmployeeName,
                                    LogTime = list.ClockIn,
                                    LogTimeSpecified = true,
                                    LogType = 1,
                                    LogTypeSpecified = true,
                                    Remarks = list.Remarks,
                                    RemarksDescription = list.RemarksDescription,
                                    LocationId = Convert.ToInt32(locations[selectLocation.SelectedIndex].id),
                                    LocationIdSpecified=true,
                                    UserId = list.UserId,
                                    UserIdSpecified=true,
                                    clat= Convert.ToDecimal(locations[selectLocation.SelectedIndex].clat),
                                    clatSpecified=true,
                                    clong= Convert.ToDecimal(locations[selectLocation.SelectedIndex].clong),
                                    clongSpecified=true,
                                    IsNextDay = false,
                                    IsNextDaySpecified=true
                                };
                                result.Add(loc);
                                // The clock-out record repeats the row's remarks and location
                                // data; only LogTime, LogType and IsNextDay differ from the
                                // clock-in record.
                                loc = new EmployeesForLocationList()
                                {
                                    EmpCode = list.EmpCode,
                                    EmployeeName = list.EmployeeName,
                                    LogTime = list.ClockOut,
                                    LogTimeSpecified = true,
                                    LogType = 2,
                                    LogTypeSpecified = true,
                                    Remarks = list.Remarks,
                                    RemarksDescription = list.RemarksDescription,
                                    LocationId = Convert.ToInt32(locations[selectLocation.SelectedIndex].id),
                                    LocationIdSpecified = true,
                                    UserId = list.UserId,
                                    UserIdSpecified = true,
                                    clat = Convert.ToDecimal(locations[selectLocation.SelectedIndex].clat),
                                    clatSpecified = true,
                                    clong = Convert.ToDecimal(locations[selectLocation.SelectedIndex].clong),
                                    clongSpecified = true,
                                    IsNextDay = IsNextDays,
                                    IsNextDaySpecified = true
                                };
                                result.Add(loc);
                            }

                        }
                        // ErrorMsg starts empty and is passed by reference. An empty string after
                        // the call is read as success, and anything else is shown to the user.
                        EmployeesForLocationList[] locs = result.ToArray();
                        bool approvalChanged;
                        bool IsApproved;
                        App.ServiceManager.AddUpdateMassClockinOut(locs, dateSelected, ref ErrorMsg, TMSApp.Helpers.User.username, out IsApproved, out approvalChanged);
                        if (ErrorMsg == "")
                        {
                            await Application.Current.MainPage.DisplayAlert("Success", "Clock In/Out Updated successfully", "OK");
                        }
                        else
                        {
                            await Application.Current.MainPage.DisplayAlert("failed", "Clock In/Out failed :" + ErrorMsg, "OK");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions while building records or calling the service end here. Since
                        // the call comes after the loop, a failure while building sends nothing.
                        await Application.Current.MainPage.DisplayAlert("failed", "Clock In/Out failed :" + ex.Message, "OK");
                    }


                }

            }
        }

        /// <summary>
        /// Formats a nullable time. Null becomes DateTime.MinValue plus 1989 years, 1 January 1990
        /// at midnight, so any hour-minute format gives 00:00 and a missing time looks like
        /// midnight.
        /// </summary>
        private static string DateToString(DateTime? dt, string format)
        {
            if (dt != null)
            {
                return dt.Value.ToString(format);
            }
            return DateTime.MinValue.AddYears(1989).ToString(format);
        }

        /// <summary>
        /// Applies the two time pickers to every employee by reloading the grid, which discards any
        /// times already edited in it.
        /// </summary>
        private async void MassBtnSubmit_Clicked(object sender, EventArgs e)
        {
            if (selectLocation.SelectedIndex < 0)
            {
                await Application.Current.MainPage.DisplayAlert("Warning", "Please Select Location", "OK");
                return;
            }
            else
            {
                // Compares the picked TimeSpans; for example, 22:00 in and 06:00 out asks for
                // confirmation. Cancelling leaves the grid unchanged.
                if (datePickerIn.Time > datePickerOut.Time)
                {
                    var confirmation = await Application.Current.MainPage.DisplayAlert("Confirmation", "Timeout is earlier than TimeIn. In this scenario system will consider time out to be on the next day.", "Confirm", "Cancel");
                    if (!confirmation)
                    {
                        return;
                    }
                }
                // TimeSpan.ToString gives hh:mm:ss, so 08:30 is passed as 08:30:00, unlike the
                // 00:00 strings the other callers pass.
                BindData(datePickerIn.Time.ToString(), datePickerOut.Time.ToString());
                grid.IsVisible = true;
            }
        }

        /// <summary>
        /// Being async void, it returns to its caller at the first await, so callers that then set
        /// grid.IsVisible to true show the grid before the employees arrive. With no location
        /// selected it only clears the grid and loads nothing.
        /// </summary>
        public async void BindData(string InTime, string OutTime)
        {
            dateSelected = datePicker.Date;
            grid.IsVisible = false;
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            if (selectLocation.SelectedIndex >= 0)
            {

                indicator.IsVisible = true;
                try
                {
                    var result = await App.ServiceManager.GetEmployeesForLocations(TMSApp.Helpers.User.username, Convert.ToInt32(locations[selectLocation.SelectedIndex].id), dateSelected , true);
                    grid.BindDataMass(result, indicator, Convert.ToInt32(locations[selectLocation.SelectedIndex].id), InTime, OutTime, TMSApp.Helpers.User.username);
                }
                catch (Exception ex)
                {
                    // On failure this handler hides the indicator itself after the alert; on
                    // success the indicator has already been passed to the grid.
                    await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
                    indicator.IsVisible = false;
                }
            }
        }
    

}
}
