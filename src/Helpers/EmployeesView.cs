/*
 * Renders a Grid in three layouts, each rebuilt from scratch on every bind. One layout lists
 * single clock movements for approval, one lists a location's employees with editable in/out times
 * and remarks, and one shows one summary row per worker for a date range fetched from the service.
 * Every layout keeps two header rows and then gives each data row two grid rows, content plus a
 * thin separator, counted by the shared rows field. Tapped rows expand or switch view through
 * currentlySelected and currentlySelectedStack. Mass-edit changes flow from the pickers back into
 * resultEmp, matched on the employee code carried in each picker's FontFamily, and are then copied
 * to EmployeesForLocationList.
 */
using Plugin.Permissions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Essentials;
using static TMSApp.Helpers.EmployeesView;
using TMSApp.Droid.TMSAppWebService;

namespace TMSApp.Helpers
{
    /// <summary>
    /// A Grid whose column set is replaced by whichever header method runs last. Every bind method
    /// clears children and row definitions before adding a header, so rows never accumulate across
    /// binds.
    /// </summary>
    public class EmployeesView : Grid
    {
        /// <summary>
        /// Count of data rows added since the last bind. Each data row uses two grid rows, so its
        /// content sits at grid row rows*2+2, after the two header rows. For example, the third row
        /// (rows = 2) goes to grid row 6 and its separator to row 7.
        /// </summary>
        private int rows;

        /// <summary>
        /// Width of the status and in/out columns in AddHeader.
        /// </summary>
        private const double rowHeight = 50;
        private const double expandedRowHeight = 125;
        /// <summary>
        /// Remarks fetched by BindDataMass. AddRowMass and the remarks picker handler use it to map
        /// a picker's short description back to its code.
        /// </summary>
        public RemarksList[] RemarksData ;

        /// <summary>
        /// Raised by ApprovedClicked with the movement whose approval image was set.
        /// </summary>
        public event EmployeesViewRowApprove RowApprove;

        /// <summary>
        /// The rows value of the expanded or selected row, taken from the tapped button's
        /// CommandParameter; -1 means no row is selected.
        /// </summary>
        private int currentlySelected = -1;
        /// <summary>
        /// The detail stack of the expanded row, so RowChanged can collapse it when a different row
        /// is tapped.
        /// </summary>
        private StackLayout currentlySelectedStack;

        /// <summary>
        /// The last list fetched by BindData(). GetDetails reads it to build a worker's detail
        /// lines without fetching again.
        /// </summary>
        public MovementData[] Movements;
        /// <summary>
        /// Array copy of resultEmp. It is refreshed after BindDataMass and after every picker edit,
        /// so readers see the edited times and remarks.
        /// </summary>
        public EmployeesForLocationList[] EmployeesForLocationList;
        /// <summary>
        /// Page number passed to the service in BindData().
        /// </summary>
        public int currentPage = 0;
        


        /// <summary>
        /// Draws the single-movement header so the view shows column titles before any data is
        /// bound.
        /// </summary>
        public EmployeesView()
        {
            this.ColumnSpacing = 4;
            this.RowSpacing = 4;
            this.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.VerticalOptions = LayoutOptions.FillAndExpand;
            AddHeader();

        }

        /// <summary>
        /// Lists one row per movement, then hides the indicator. RecCount equals the array length
        /// once the loop finishes, so the indicator hides after the last row is added. An empty
        /// array hides it at once, since 0 equals 0. An exception inside AddRow leaves it visible.
        /// </summary>
        internal void BindData(MovementData[] movements, ActivityIndicator ind)
        {
            // Both collections must be empty before the header is added, because the header places
            // its titles and separator at grid rows 0 and 1.
            this.Children.Clear();
            this.RowDefinitions.Clear();

            AddHeader();
            // Resetting the counter puts the first data row at grid row 2.
            rows = 0;
            int RecCount = 0;
            foreach (MovementData m in movements)  
            {
               
                // The status flags come from the time and distance thresholds in GetStatus.
                AddRow(m, m.isApproved, GetStatus(m), m.movementType, m.photo);
                RecCount = RecCount + 1;

            }
            if(RecCount == movements.Count())
            {
                ind.IsVisible = false;
            }
        }

        /// <summary>
        /// Builds the mass-entry grid for a location. It fetches the remarks list synchronously for
        /// the given user and stores it in RemarksData before any row is added. It starts a fresh
        /// resultEmp, so edits from an earlier bind are dropped. MinTime and MOutTime are the
        /// default in/out times shown to employees who have no clock time.
        /// </summary>
        internal void BindDataMass(EmployeesForLocationList[] movements, ActivityIndicator ind, int locationId ,string MinTime,string MOutTime, string username)
        {
            // AddRowMass appends one record per employee here. The picker handlers later look
            // records up in this list by employee code.
            resultEmp = new List<EmployeesForLocationList>();
            
            this.Children.Clear();
            this.RowDefinitions.Clear();

            AddHeaderMass();
            rows = 0;
            int RecCount = 0;
            RemarksList[] remarks = App.ServiceManager.GetRemarks(username);
            // This assignment must come before AddRowMass, which reads RemarksData to turn a
            // preselected remark back into its code.
            RemarksData = remarks;
            foreach (EmployeesForLocationList m in movements)
            {
                AddRowMass( m.EmployeeName, m.EmpCode, m.ClockIn, m.ClockOut, m.Remarks, locationId, MinTime, MOutTime, remarks, m.UserId);
                RecCount = RecCount + 1;

            }
            // Publishes the initial state of every row, before the user edits anything.
            EmployeesForLocationList = resultEmp.ToArray();
            if (RecCount == movements.Count())
            {
                ind.IsVisible = false;
            }
        }

        private DateTime endDate;
        /// <summary>
        /// Stored as midnight at the start of the day after the chosen date, converted to UTC.
        /// BindData uses it as an exclusive upper bound, so the whole chosen day is included.
        /// Because the constructed value has an unspecified kind, ToUniversalTime treats it as
        /// local time. Each assignment triggers a full service fetch and rebind.
        /// </summary>
        public DateTime EndDate
        {
            get => endDate;
            set
            {
                endDate = new DateTime(value.Year, value.Month, value.Day).AddDays(1).ToUniversalTime();
                BindData();
            }
        }

        private DateTime startDate;
        /// <summary>
        /// Stored as local midnight of the chosen date, converted to UTC, and used as the inclusive
        /// lower bound. Setting it triggers a service fetch and rebind with whatever EndDate
        /// currently holds.
        /// </summary>
        public DateTime StartDate
        {
            get => startDate;
            set
            {
                startDate = new DateTime(value.Year, value.Month, value.Day).ToUniversalTime();
                BindData();
            }
        }

        /// <summary>
        /// Column span for separators, the busy indicator and AddRow's background button. It stays
        /// 5 even when the mass or grouped header defines fewer columns.
        /// </summary>
        private int columnCount = 5;

        /// <summary>
        /// Fetches movements for the logged-in user and current page and keeps the full result in
        /// Movements. It then keeps only those with clockTime in [startDate, endDate) and groups
        /// them by workerId, adding one summary row per worker. Groups appear in the order their
        /// first movement occurs in the fetched array.
        /// </summary>
        internal void BindData()
        {
            this.Children.Clear();
            this.RowDefinitions.Clear();

            AddGroupedHeader();
            rows = 0;
            Movements = App.ServiceManager.GetMovementDataForApproval(User.username, User.passwordHash, currentPage, true);
            
            var grouped = Movements.Where(c => c.clockTime >= startDate && c.clockTime < endDate).GroupBy(c => c.workerId);
            foreach(var group in grouped)
            {
                AddGroupedRow(group);
            }
        }

        /// <summary>
        /// Two columns: a fixed 100-unit name column and an auto-sized summary column.
        /// </summary>
        private void AddGroupedHeader()
        {
            this.ColumnDefinitions.Clear();
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });

            this.Children.Add(new Label() { Text = "EMPLOYEE", FontAttributes = FontAttributes.Bold, FontSize = 8 }, 0, 0);
            this.Children.Add(new Label() { Text = "STATUS", FontAttributes = FontAttributes.Bold, FontSize = 8 }, 1, 0);

            // Header row 0 is 12 units high for the titles. Row 1 is 4 units high and holds the
            // separator, so data rows start at grid row 2 as the rows*2+2 formula expects.
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(12) });
            var box = new BoxView() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start, HeightRequest = .4, BackgroundColor = UI.BorderColour };
            this.Children.Add(box, 0, 1);
            Grid.SetColumnSpan(box, columnCount);
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4) });
        }

        /// <summary>
        /// Five columns: approval image, status icon, in/out text, a star-sized info column that
        /// takes the remaining width, and an auto-sized photo column.
        /// </summary>
        private void AddHeader()
        {
            this.ColumnDefinitions.Clear();
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(60) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(rowHeight) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(rowHeight) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });


            this.Children.Add(new Label() { Text = "APPROVED", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 0, 0);
            this.Children.Add(new Label() { Text = "STATUS", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 1, 0);
            this.Children.Add(new Label() { Text = "IN/OUT", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 2, 0);
            this.Children.Add(new Label() { Text = "INFO", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 3, 0);

            // The preference defaults to true, so the PHOTO title appears only when EnableGeofence
            // has been explicitly set to false. AddRow applies the same test before adding a
            // photo.
            if (!Preferences.Get("EnableGeofence", true)) // only show photos if geofence is disabled
            {
                this.Children.Add(new Label() { Text = "PHOTO", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 4, 0);
            }
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(12) });
            var box = new BoxView() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start, HeightRequest = .4, BackgroundColor = UI.BorderColour };
            this.Children.Add(box, 0, 1);
            Grid.SetColumnSpan(box, columnCount);
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4) });
        }
        /// <summary>
        /// Four fixed-width columns: name, time in, time out and remarks.
        /// </summary>
        private void AddHeaderMass()
        {
            this.ColumnDefinitions.Clear();
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(120) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(60) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(60) });
            this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(120) });

            this.Children.Add(new Label() { Text = "Name", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 0, 0);
            this.Children.Add(new Label() { Text = "Time In", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 1, 0);
            this.Children.Add(new Label() { Text = "Time Out", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 2, 0);
            this.Children.Add(new Label() { Text = "Remarks", FontAttributes = FontAttributes.Bold, FontSize = 10 }, 3, 0);

            
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(12) });
            var box = new BoxView() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start, HeightRequest = .4, BackgroundColor = UI.BorderColour };
            this.Children.Add(box, 0, 1);
            Grid.SetColumnSpan(box, columnCount);
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4) });
        }
        /// <summary>
        /// Replaces the content with the movement header and a spinning indicator in grid row 2,
        /// spanning all columns. It does not reset rows; the next bind method clears this content
        /// and resets the counter.
        /// </summary>
        internal void SetBusy()
        {
            this.Children.Clear();
            this.RowDefinitions.Clear();

            AddHeader();


            var activityIndicator = new ActivityIndicator();
            activityIndicator.IsVisible = true;
            activityIndicator.IsRunning = true;
            activityIndicator.HeightRequest = 100;
            var box = activityIndicator;
            this.Children.Add(box, 0, 2);
            Grid.SetColumnSpan(box, columnCount);
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(200) });
        }

        /// <summary>
        /// Combines flags and can return both at once. TimeChanged is set only when clockTime is
        /// more than 5 minutes after actualTime, so an earlier clockTime is never flagged. For
        /// example, clock 09:10 against actual 09:00 gives +10 and is flagged, while 08:50 gives
        /// -10 and is not. DistanceFar is set when the distance exceeds 200 meters.
        /// </summary>
        private static EmployeeStatus GetStatus(MovementData movement)
        {
            EmployeeStatus status = EmployeeStatus.None;
            if ((movement.clockTime - movement.actualTime).TotalMinutes > 5)
                status |= EmployeeStatus.TimeChanged;
            if (movement.distanceInMeters > 200)
                status |= EmployeeStatus.DistanceFar;
            return status;
        }


        /// <summary>
        /// A null date formats DateTime.MinValue plus 1989 years, which is 1 January 1990.
        /// AddRowMass calls this only with non-null values.
        /// </summary>
        private static string DateToString(DateTime? dt, string format)
        {
            if (dt == null)
                return DateTime.MinValue.AddYears(1989).ToString(format);
            return dt.Value.ToString(format);
        }

        /// <summary>
        /// Adds one movement row. A full-width Button drawn first serves as the row background and
        /// tap target, and its CommandParameter keeps the rows value for RowChanged. The status
        /// image, in/out label and detail stack are input-transparent, so taps on them reach that
        /// button.
        /// </summary>
        internal void AddRow(MovementData movement, bool approved, EmployeeStatus employeeStatus, MovementTypeEnum movementType, byte[] photo)
        {
            int row = this.rows * 2 + 2;
            var backColor = Color.Transparent;
            // Odd rows get a 4% black tint, striping the list.
            if (this.rows % 2 == 1)
            {
                backColor = new Color(0, 0, 0, .04);
            }
            var datePanel = new Button()
            {
                HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                HeightRequest = 54,
                BackgroundColor = backColor,
                CornerRadius = 0,
                CommandParameter = this.rows
            };
            Children.Add(datePanel, 0, row);
            Grid.SetColumnSpan(datePanel, columnCount);

            var approvedImage = new Image()
            {
                HeightRequest = 40,
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            var approvedButton = new Button()
            {
                TextColor = Color.Transparent,
                HeightRequest = 40,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            if (approved)
            {
                approvedImage.Source = ImageSource.FromFile("check.png");
            }
            else
            {
                approvedImage.Source = ImageSource.FromFile("unchecked.png");
            }

            var statusImage = new Image()
            {
                HeightRequest = 40,
                Aspect = Aspect.AspectFit,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            // Icon precedence: no flags shows a check; a time change wins over distance when both
            // flags are set, so the distance icon appears only for rows whose time was not
            // changed.
            if (employeeStatus == EmployeeStatus.None)
            {
                statusImage.Source = ImageSource.FromFile("check.png");
            }
            else if ((employeeStatus & EmployeeStatus.TimeChanged) != 0)
            {
                statusImage.Source = ImageSource.FromFile("timeChanged.png");
            }
            else if ((employeeStatus & EmployeeStatus.DistanceFar) != 0)
            {
                statusImage.Source = ImageSource.FromFile("distanceFar.png");
            }

            var inOut = new Label()
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 8,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            inOut.Text = GetMovementTypeShortName(movementType);

            List<string> details;
            // The photo is shown only when geofencing is off and bytes were supplied. It is
            // rotated 90 degrees and placed in column 4.
            if (!Preferences.Get("EnableGeofence", true) && photo != null)
            {
                var ms = new MemoryStream(photo);
                var image = new Image() { Source = ImageSource.FromStream(() => ms), Rotation = 90 };
                Children.Add(image, 4, row);
            }

            details = GetDetailedMovementInfo(movement);
            // Only the first detail line starts visible. RowChanged shows or hides the lines from
            // index 1 onward.
            var vertiStack = new StackLayout() { VerticalOptions = LayoutOptions.Center, InputTransparent = true };
            for (int i = 0; i < details.Count; i++)
            {
                vertiStack.Children.Add(new Label()
                {
                    Text = details[i],
                    WidthRequest = 200,
                    FontSize = 14,
                    IsVisible = i == 0,
                    InputTransparent = true
                });
            }
            // The handler reads the row index back from CommandParameter, which holds the rows
            // value at creation time.
            datePanel.Clicked += (sender, e) => {
                this.RowChanged((int)datePanel.CommandParameter, vertiStack);
            };
            Children.Add(approvedButton, 0, row);
            Children.Add(approvedImage, 0, row);
            Children.Add(statusImage, 1, row);
            Children.Add(inOut, 2, row);
            Children.Add(vertiStack, 3, row);

            // Auto height for the content row; AddSeperator then adds the separator row beneath
            // it.
            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            this.AddSeperator(row);
            // Incremented last, because row and the separator position were derived from the old
            // value.
            this.rows++;
        }

        /// <summary>
        /// One record per mass row, keyed by employee code. The handlers find records with
        /// FirstOrDefault on the trimmed code, so if two employees share a code, every edit updates
        /// the first of them.
        /// </summary>
        public List<EmployeesForLocationList> resultEmp = new List<EmployeesForLocationList>();
        /// <summary>
        /// Builds one mass-entry row: a name label, two time pickers and a remarks picker. Each
        /// picker starts from the employee's own clock time if present, otherwise from the mass
        /// default, otherwise empty. The row's initial values are recorded in resultEmp, and later
        /// edits update that record.
        /// </summary>
        private void AddRowMass(string EmployeeName, string EmpCode, DateTime? TimeIn, DateTime? TimeOut, string Remarks,int locationId , string MassTimeIn, string MassTimeOut, RemarksList[] remarks , int userId)
        {
            int row = this.rows * 2 + 2;
            var backColor = Color.Transparent;
            if (this.rows % 2 == 1)
            {
                backColor = new Color(0, 0, 0, .04);
            }

            var txtTimeIn = new MyTimePicker() { WidthRequest = 60, FontSize = 12 };
            txtTimeIn.Format = "HH:mm";
            // The trimmed employee code is carried in FontFamily; the time handlers read it back
            // to find this row's record.
            txtTimeIn.FontFamily = EmpCode.Trim();

            // MassTimeIn and MassTimeOut must be "hours:minutes" with a colon. A missing colon
            // throws IndexOutOfRangeException, and non-numeric parts throw FormatException.
            string[] minintime = MassTimeIn.Split(':');
            string min = minintime[0];
            string minin = minintime[1];

            string[] minouttime = MassTimeOut.Split(':');
            string mint = minouttime[0];
            string minout = minouttime[1];

            // This is the days-hours-minutes-seconds TimeSpan constructor, so "08:30" becomes 8
            // hours 30 minutes.
            TimeSpan? MassMinTime = new TimeSpan(00, Convert.ToInt32(min), Convert.ToInt32(minin), 00);
            TimeSpan? MassoutTime = new TimeSpan(00, Convert.ToInt32(mint), Convert.ToInt32(minout), 00);
            TimeSpan? InTime = new TimeSpan(00, 00, 00);
            if (TimeIn != null)
            {
                // Formatting to HH:mm and parsing back keeps only hour and minute. For example, a
                // clock-in at 07:45:20 on any date becomes 07:45.
                string[] times = DateToString(TimeIn, "HH:mm").Split(':');
                string Inh = times[0];
                string inm = times[1];
                InTime = new TimeSpan(Convert.ToInt32(Inh), Convert.ToInt32(inm), 00);
            }

           // Shows the employee's own time when it is present and not DateTime.MinValue. Otherwise
           // it shows the mass default, unless that default is 00:00, which leaves the picker
           // empty (null). For example, MinTime "00:00" with no clock-in gives an empty picker.
           txtTimeIn.NullableTime= (TimeIn != null & TimeIn != DateTime.MinValue) ? InTime : ((MassMinTime.Value.TotalMinutes == 0) ? (TimeSpan?)null : MassMinTime);

            var txtTimeOut = new MyTimePicker() { WidthRequest = 60, FontSize = 12 };
            txtTimeOut.Format = "HH:mm";
            txtTimeOut.FontFamily = EmpCode.Trim();
            TimeSpan? OutTime = new TimeSpan(00, 00, 00);
            if (TimeOut!=null)
            {
                string[] times = DateToString(TimeOut, "HH:mm").Split(':');
                string outh = times[0];
                string outm = times[1];
                OutTime = new TimeSpan(Convert.ToInt32(outh), Convert.ToInt32(outm), 00);
            }
           
            // Same choice as for the in time: own clock-out time, else the mass default, else
            // empty when the default is 00:00.
            txtTimeOut.NullableTime = (TimeOut != null & TimeOut != DateTime.MinValue) ? OutTime : ((MassoutTime.Value.TotalMinutes == 0) ? (TimeSpan?)null : MassoutTime);

            var txtEmployeeName = new Label() { WidthRequest = 120, FontSize = 12 };
            txtEmployeeName.Text = EmployeeName;

            // FontFamily carries the code after the word "Helvetica" and a space. The handler
            // splits on spaces and takes the second part, so a code containing a space is cut at
            // that space when read back.
            var ddlRemarks = new Picker()
            {
                Title = "Remarks",
                FontSize = 12,
                FontFamily = "Helvetica " + EmpCode.Trim(),
                HeightRequest = 40
            };
            int index = 0;
            // Items are the short descriptions in RemarksData order. The row's Remarks code is
            // trimmed and compared to each item's Code, so Remarks must not be null. If several
            // items match, the last one ends up selected.
            foreach (RemarksList Item in remarks)
            {
                ddlRemarks.Items.Add(Item.DESCSHORT);
                if (Remarks.Trim() == Item.Code)
                {
                    ddlRemarks.SelectedIndex = index;
                }
                index = index + 1;
            }


            // Handlers are attached only after the initial time and selection are set, so those
            // assignments do not run a handler before this row's record exists in resultEmp.
            txtTimeIn.PropertyChanged += txtTimeIn_DateSelected;
            txtTimeOut.PropertyChanged += txtTimeOut_DateSelected;
            ddlRemarks.SelectedIndexChanged += ddlRemarks_SelectedIndexChanged;
          
            Children.Add(txtEmployeeName, 0, row);
            Children.Add(txtTimeIn, 1, row);
            Children.Add(txtTimeOut, 2, row);
            Children.Add(ddlRemarks, 3, row);

            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(.5, GridUnitType.Auto) });

            this.AddSeperator(row);
            this.rows++;

            // Maps the selected short description back to its remark code, taking the first match
            // in RemarksData. The code stays empty when nothing is selected.
            var remarksdesc = "";
            if(ddlRemarks.SelectedItem != null)
            {
                foreach (RemarksList rec in RemarksData)
                    {
                        if (ddlRemarks.SelectedItem.ToString().Trim() == rec.DESCSHORT.Trim())
                        {
                            remarksdesc= rec.Code;
                            break;
                        }
                    }
            }
            // Times are stored on the date 1 January 1900, carrying only hour and minute. When the
            // picker's Format reads "__:__", the time is recorded as 00:00; otherwise
            // NullableTime.Value is read, which requires a value.
            EmployeesForLocationList EmployeeResult = new EmployeesForLocationList()
            {
                EmpCode = EmpCode,
                EmployeeName = EmployeeName,
                ClockIn = new DateTime(1900, 1, 1, txtTimeIn.Format == "__:__" ? 0 : Convert.ToInt32(txtTimeIn.NullableTime.Value.Hours), txtTimeIn.Format == "__:__" ? 0 : Convert.ToInt32(txtTimeIn.NullableTime.Value.Minutes), 00),
                ClockOut = new DateTime(1900, 1, 1, txtTimeOut.Format == "__:__" ? 0 : Convert.ToInt32(txtTimeOut.NullableTime.Value.Hours), txtTimeOut.Format == "__:__" ? 0 : Convert.ToInt32(txtTimeOut.NullableTime.Value.Minutes), 00),
                RemarksDescription = ddlRemarks.SelectedItem != null ? ddlRemarks.SelectedItem.ToString() : "",
                Remarks = remarksdesc,
                UserId = userId
            };
            resultEmp.Add(EmployeeResult);
        }

        /// <summary>
        /// Finds the remark whose short description matches the picker's selection. It takes the
        /// employee code from the second token of FontFamily and updates that record's remark code
        /// and description, then republishes the array. It expects a record with that code to exist
        /// in resultEmp.
        /// </summary>
        private void ddlRemarks_SelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = (Picker)sender;
            if(resultEmp != null)
            {
                foreach (RemarksList rec in RemarksData)
                {
                    if (picker.SelectedItem == rec.DESCSHORT)
                    {
                        
                        string[] Empcodes = picker.FontFamily.Split(' ');
                        var Empcode = Empcodes[1];
                        var desccode = rec.Code;

                        var EmployeeRec = resultEmp.Where(items => items.EmpCode.Trim() == Empcode).FirstOrDefault();
                        EmployeeRec.Remarks = rec.Code;
                        EmployeeRec.RemarksDescription = rec.DESCSHORT;

                        EmployeesForLocationList = resultEmp.ToArray();
                        break;
                    }
                }
            }
                 
            
        }

        /// <summary>
        /// PropertyChanged fires for every picker property, so only NullableTime changes are
        /// handled. The new time is stored as ClockIn on 1 January 1900, and the record is found by
        /// the code held in FontFamily. Time.Value is read, so the picker is expected to hold a
        /// time.
        /// </summary>
        private void txtTimeIn_DateSelected(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MyTimePicker.NullableTime))
            {
                if(resultEmp != null)
                {
                    var picker = (MyTimePicker)sender;
                    string Empcode = picker.FontFamily;
                    var Time = picker.NullableTime;
                    var EmployeeRec = resultEmp.Where(item => item.EmpCode.Trim() == Empcode).FirstOrDefault();
                    EmployeeRec.ClockIn = new DateTime(1900, 1, 1, Convert.ToInt32(Time.Value.Hours), Convert.ToInt32(Time.Value.Minutes), 00);

                    EmployeesForLocationList = resultEmp.ToArray();
                }
            }
        }

        /// <summary>
        /// Same as the in-time handler, but writes ClockOut.
        /// </summary>
        private void txtTimeOut_DateSelected(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MyTimePicker.NullableTime))
            {
                if (resultEmp != null)
                {
                    var picker = (MyTimePicker)sender;
                    string Empcode = picker.FontFamily;
                    var Time = picker.NullableTime;
                    var EmployeeRec = resultEmp.Where(item => item.EmpCode.Trim() == Empcode).FirstOrDefault();
                    EmployeeRec.ClockOut = new DateTime(1900, 1, 1, Convert.ToInt32(Time.Value.Hours), Convert.ToInt32(Time.Value.Minutes), 00);

                    EmployeesForLocationList = resultEmp.ToArray();
                }
            }
        }
        /// <summary>
        /// Builds display lines in a fixed order. The first line is "&lt;worker name&gt; at hh:mm
        /// tt" in local time, or the IN/OUT label when avoidName is true (GetDetails uses this
        /// because the group row already names the worker). Then come the location, the supervisor
        /// when different from the worker, a distance line when far, the actual time when changed,
        /// and the comment when non-empty.
        /// </summary>
        private static List<string> GetDetailedMovementInfo(MovementData movement,bool avoidName = false)
        {
            var status = GetStatus(movement);
            List<string> details = new List<string>();

            if (avoidName)
            {
                details.Add(string.Format("{0} at {1}", GetMovementTypeShortName(movement.movementType), movement.clockTime.ToLocalTime().ToString("hh:mm tt")));
            }
            else
            {
                details.Add(string.Format("{0} at {1}", movement.workerName, movement.clockTime.ToLocalTime().ToString("hh:mm tt")));
            }
            details.Add(movement.locationName);
            if (movement.workerId != movement.supervisorId)
                details.Add(string.Format("Supervisor: {0}", movement.supervisorName));
            if ((status & EmployeeStatus.DistanceFar) != 0)
            {
                // float.MaxValue distance or a zero clat means no position was recorded. Distances
                // above 9999 meters are shown in whole kilometers, so 15300 becomes "Submitted 15
                // km away."; smaller ones in whole meters, such as "Submitted 250 meters away."
                if (movement.distanceInMeters >= float.MaxValue || movement.clat == 0)
                {
                    details.Add(string.Format("No GPS Data"));
                }
                else if (movement.distanceInMeters > 9999)
                {
                    details.Add(string.Format("Submitted {0} km away.", (movement.distanceInMeters / 1000).ToString("0")));
                }
                else
                {
                    details.Add(string.Format("Submitted {0} meters away.", movement.distanceInMeters.ToString("0")));
                }
            }
            if ((status & EmployeeStatus.TimeChanged) != 0)
                details.Add(string.Format("Actual time: {0}", movement.actualTime.ToLocalTime().ToString("hh:mm tt")));
            if (movement.comment != null && movement.comment != "")
                details.Add(movement.comment);


            return details;
        }

        /// <summary>
        /// Only ClockIn maps to "IN"; every other movement type is shown as "OUT".
        /// </summary>
        private static string GetMovementTypeShortName(MovementTypeEnum movementType)
        {
            switch (movementType)
            {
                case MovementTypeEnum.ClockIn:
                    return "IN";
                default:
                    return "OUT";
            }
        }

        /// <summary>
        /// Adds one summary row per worker: status counts, total clocked time and a tap target that
        /// switches between summary and details. Movements are processed in clockTime order, and
        /// statuses are counted with the same precedence as AddRow, so time changes win over
        /// distance.
        /// </summary>
        private void AddGroupedRow(IGrouping<int, MovementData> grouped)
        {
            if (grouped.Count() == 0) return;
            int row = this.rows * 2 + 2;
            var backColor = Color.Transparent;
            if (this.rows % 2 == 1)
            {
                backColor = new Color(0.0, 0.0, 0.0, 0.04);
            }
            var approvedButton = new Button()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = backColor,
                CornerRadius = 0,
                CommandParameter = this.rows
            };
            // A button spanning both columns serves as the row background and tap target; the name
            // and summary views on top of it are input-transparent.
            Children.Add(approvedButton, 0, row);
            Grid.SetColumnSpan(approvedButton, 2);

            int okCount = 0;
            int timeChangedCount = 0;
            int farCount = 0;
            TimeSpan worked = new TimeSpan();
            DateTime startedWork = new DateTime();
            DateTime endedWork = new DateTime();

            foreach(var item in grouped.OrderBy(c => c.clockTime))
            {
                var status = GetStatus(item);
                if (status == EmployeeStatus.None) okCount++;
                else if ((status & EmployeeStatus.TimeChanged) != 0) timeChangedCount++;
                else if ((status & EmployeeStatus.DistanceFar) != 0) farCount++;

                // Pairs ins and outs. The first ClockIn opens an interval, and later ins are
                // ignored until a ClockOut closes it. A ClockOut adds its positive difference and
                // closes the interval; an out with no open interval, or a final unmatched in, adds
                // nothing. A zero-length pair leaves the interval open for the next out. Example:
                // IN 08:00, IN 08:05, OUT 12:00, IN 13:00, OUT 17:30 gives 4:00 + 4:30 = 8:30.
                switch (item.movementType)
                {
                    case MovementTypeEnum.ClockIn:
                        if (startedWork == default)startedWork = item.clockTime;
                        break;
                    case MovementTypeEnum.ClockOut:
                        endedWork = item.clockTime;
                        if (startedWork != default)
                        {
                            if ((endedWork - startedWork).TotalMinutes > 0)
                            {
                                worked += endedWork - startedWork;
                                startedWork = default;
                            }
                        }
                        break;
                }
            }

            var name = new Label()
            {
                Text = grouped.First().workerName,
                FontSize = 13,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };
            Children.Add(name, 0, row);

            var count = string.Format("{0} normal", okCount.ToString());
            if (timeChangedCount > 0) count += ", " + timeChangedCount.ToString() + " modified time";
            if (farCount > 0) count += ", " + farCount.ToString() + " far from location";
            // Whole hours come from TotalHours, so totals over a day are not wrapped: 26 hours 5
            // minutes prints as "26:05 clocked time".
            count += Environment.NewLine + ((int)worked.TotalHours).ToString() + worked.ToString("\\:mm") + " clocked time";
            // The summary and detail stacks share one cell; GroupRowChanged decides which one is
            // visible.
            var hStack = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, InputTransparent = true };
            var summaryStack = new StackLayout() { VerticalOptions = LayoutOptions.FillAndExpand, InputTransparent = true, HorizontalOptions = LayoutOptions.FillAndExpand };
            var detailStack = new StackLayout() { VerticalOptions = LayoutOptions.FillAndExpand, InputTransparent = true, HorizontalOptions = LayoutOptions.FillAndExpand };
            hStack.Children.Add(summaryStack);
            hStack.Children.Add(detailStack);
            approvedButton.Clicked += (sender, e) => {
                GroupRowChanged((int)approvedButton.CommandParameter, grouped.First().workerId, summaryStack, detailStack);
            };
            var view = new Label()
            {
                Text = count,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                InputTransparent = true
            };
            summaryStack.Children.Add(view);
            Children.Add(hStack, 1, row);


            this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            this.AddSeperator(row);
            this.rows++;
        }

        /// <summary>
        /// A tap on a row other than the selected one shows its summary and marks it selected. A
        /// second consecutive tap on that same row shows the details, builds them on first use, and
        /// clears the selection, so the next tap returns to the summary.
        /// </summary>
        private void GroupRowChanged(int index, int workerId, StackLayout summary, StackLayout details)
        {
            if (index == this.currentlySelected)
            {
                summary.IsVisible = false;
                details.IsVisible = true;
                // Details are built only while the stack is empty, so switching back and forth
                // does not fetch the photos again.
                if (details.Children.Count == 0)
                    GetDetails(workerId, details);
                this.currentlySelected = -1;
                this.currentlySelectedStack = null;
                return;
            }

            summary.IsVisible = true;
            details.IsVisible = false;
            this.currentlySelected = index;
            this.currentlySelectedStack = summary;
        }

        /// <summary>
        /// Adds a horizontal stack for each of the worker's movements in Movements, without the
        /// date filter BindData applies to the summary. For each movement it fetches the photo from
        /// the service synchronously and shows it when returned, followed by the detail lines
        /// without the worker name.
        /// </summary>
        private void GetDetails(int workerId, StackLayout details)
        {
            if (Movements != null)
            {
                foreach (MovementData item in Movements.Where(c => c.workerId == workerId).ToArray())
                {
                    var stack = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, InputTransparent = true };
                    details.Children.Add(stack);
                    var image = App.ServiceManager.GetPhoto(User.username, User.passwordHash, item.id, true);
                    if (image != null)
                    {
                        var ms = new MemoryStream(image);
                        var img = new Image()
                        {
                            Source = ImageSource.FromStream(() => ms),
                            VerticalOptions = LayoutOptions.End
                        };
                        stack.Children.Add(img);
                    }
                    var labelLayout = new StackLayout() { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, InputTransparent = true };
                    stack.Children.Add(labelLayout);
                    foreach (string s in GetDetailedMovementInfo(item, true))
                    {
                        var info = new Label()
                        {
                            Text = s,
                            FontSize = 12,
                            InputTransparent = true
                        };
                        labelLayout.Children.Add(info);
                    }
                }
            }
        }

        /// <summary>
        /// Places the separator in the grid row just below the content row and adds that row at a
        /// fixed 7-unit height, completing the two-rows-per-item layout.
        /// </summary>
        private void AddSeperator(int rowIndex)
        {
            var box = new BoxView() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start, HeightRequest = .4, BackgroundColor = UI.BorderColour };
            Children.Add(box, 0, rowIndex + 1);
            Grid.SetColumnSpan(box, columnCount);
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(7) });
        }

        /// <summary>
        /// Keeps at most one movement row expanded. Tapping the expanded row collapses it and
        /// clears the selection. Tapping another row collapses the previous one, expands the new
        /// one and records it.
        /// </summary>
        private void RowChanged(int index, StackLayout vertiStack)
        {
            if (index == this.currentlySelected)
            {
                ShrinkRow(vertiStack);
                this.currentlySelected = -1;
                this.currentlySelectedStack = null;
                return;
            }

            if (this.currentlySelectedStack != null)
            {
                ShrinkRow(this.currentlySelectedStack);
            }
            ExpandRow(vertiStack);
            this.currentlySelected = index;
            this.currentlySelectedStack = vertiStack;
        }

        /// <summary>
        /// Index 0 is the always-visible summary line, so only the lines after it are hidden.
        /// </summary>
        private void ShrinkRow(StackLayout vertiStack)
        {
            for (int i = 1; i < vertiStack.Children.Count; i++)
            {
                vertiStack.Children[i].IsVisible = false;
            }
        }

        /// <summary>
        /// Shows every detail line after the summary line at index 0.
        /// </summary>
        private void ExpandRow(StackLayout vertiStack)
        {
            for (int i = 1; i < vertiStack.Children.Count; i++)
            {
                vertiStack.Children[i].IsVisible = true;
            }
        }

        /// <summary>
        /// Switches the image to the check loaded as an embedded resource when a subscriber exists,
        /// then raises RowApprove with the movement.
        /// </summary>
        private void ApprovedClicked(Image buttonImage, MovementData movement)
        {
            if (RowApprove != null)
            {
                buttonImage.Source = ImageSource.FromResource("check.png");
            }
            RowApprove(movement);
        }

        /// <summary>
        /// Signature of RowApprove subscribers; they receive the approved movement.
        /// </summary>
        public delegate void EmployeesViewRowApprove(MovementData movement);
    }
}
