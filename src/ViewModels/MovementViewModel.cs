/*
 * Holds one clock-in or clock-out being recorded: worker, location, time, comment, coordinates and
 * photo bytes. Picking a worker decides whether the next movement is a clock-in or a clock-out,
 * and it may move the time forward past the worker's last movement. SubmitMovement validates this
 * state and starts the send without waiting. The reply comes back through the web service's
 * SubmitMovementCompleted event, subscribed in the constructor, and is passed on through
 * Completed.
 */
using System;
using TMSApp;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace TMSApp.ViewModels
{
    public class MovementViewModel
    {
        /// <summary>
        /// Carries EventArgs.Empty, so listeners must re-read every property they show.
        /// </summary>
        public event EventHandler PropertyChanged;
        public event MovementFinished Completed;
        public delegate void MovementFinished(bool success, String error);

        INavigation navigation;
        private LocationData location;
        private LocationData userLocation;

        public bool timeModified = false;
        public MovementTypeEnum movementType;

        /// <summary>
        /// Sent with the movement. This class never sets them, so callers fill them before
        /// SubmitMovement.
        /// </summary>
        public decimal clat, clong;

        public const string TimePropertyName = "Time";
        TimeSpan time;

        public const string CommentPropertyName = "Comment";
        string comment;

        private UserData worker;

        /// <summary>
        /// Photo bytes sent with the movement. They must be non-null when the ShowTakePhoto config
        /// value is Y.
        /// </summary>
        public byte[] data;

        public MovementViewModel(INavigation navigation)
        {
            this.navigation = navigation;

            // Must be attached before SubmitMovement runs, since the result only arrives through
            // this event.
            App.ServiceManager.GetTMSAppWebService().SubmitMovementCompleted += Test_SubmitMovementCompleted;
        }

        public LocationData Location
        {
            set
            {
                location = value;
                PropChanged();
            }
            get
            {
                return location;
            }
        }

        public LocationData UserLocation
        {
            set
            {
                userLocation = value;
                PropChanged();
            }
            get
            {
                return userLocation;
            }
        }

        /// <summary>
        /// Sets timeModified but raises no change notification, including when CheckIfTimeValid
        /// adjusts the time.
        /// </summary>
        public TimeSpan Time
        {
            set
            {
                time = value;

                timeModified = true;
            }
            get
            {
                return time;
            }
        }

        private void CheckIfTimeValid()
        { // Checks if the selected time is earlier than the last clock in time of the user.
            // If it is, then change the time automatically.

            if (worker != null)
            {
                if (worker.lastMovementTime != DateTime.MinValue)
                {
                    // Example: a last movement at 09:30 local with a chosen time of 09:00 moves
                    // Time to 09:30. A last movement on an earlier day is below today's
                    // DateAndTime and changes nothing.
                    if (worker.lastMovementTime.ToLocalTime() > this.DateAndTime)
                    {
                        Time = worker.lastMovementTime.ToLocalTime().TimeOfDay;
                        PropChanged();
                    }
                }
            }
        }

        public string Comment
        {
            set
            {
                comment = value;
            }
            get
            {
                return comment;
            }
        }

        public UserData Worker
        {
            set
            {
                this.worker = value;

                if (value != null)
                {
                    DateTime now = this.DateAndTime;

                    // Example: a clock-in at 08:00 today gives ClockOut. A clock-in dated
                    // yesterday, or a last movement of any other type, gives ClockIn.
                    if (worker.lastMovementType == MovementTypeEnum.ClockIn)
                    {
                        if (worker.lastMovementTime.Date == now.Date)
                        {
                            // if the last movement is a clock in, and the last movement time is on the same day as today,
                            // then the user should be clocking out
                            if (worker.lastMovementTime.TimeOfDay < new DateTime(now.Year, now.Month, now.Day, 23, 59, 59).TimeOfDay)
                            {
                                // Chosen for any clock-in time before 23:59:59. Only a clock-in at
                                // 23:59:59 or later falls to ClockIn.
                                this.movementType = MovementTypeEnum.ClockOut;
                            }
                            else
                            {
                                this.movementType = MovementTypeEnum.ClockIn;
                            }
                        }
                        else
                        {
                            //can't allow users to clock out the following day
                            this.movementType = MovementTypeEnum.ClockIn;
                            
                        }
                    }
                    else
                    {
                        this.movementType = MovementTypeEnum.ClockIn;
                    }

                    // Runs after movementType is chosen and may change Time.
                    CheckIfTimeValid();

                }
                // Raised even when the worker is cleared to null.
                PropChanged();
            }

            get
            {
                return worker;
            }
        }

        /// <summary>
        /// Today's local date plus the chosen time. If Time was never set, this is midnight today.
        /// </summary>
        public DateTime DateAndTime
        {
            get
            {
                return DateTime.Now.Date.Add(time);
            }
        }

        public String LocationName
        {
            get
            {
                if (location == null)
                {
                    return "Select Location";
                }
                else
                {
                    return String.Format("Location ({0})", location.name);
                }
            }
        }

        /// <summary>
        /// Does not check the photo rule that SubmitMovement applies.
        /// </summary>
        public bool IsValid
        { //NOTE: Assume time will always be true, since it is set with a default value;
            get
            {
                return worker != null && location != null;
            }
        }

        private void PropChanged()
        {
            PropertyChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fetches both config values on every call, before any validation. The checks run in this
        /// order: location, photo, worker, and only the first failure is reported. On success,
        /// error stays empty and the send has only started, so read the outcome from Completed.
        /// </summary>
        internal void SubmitMovement(out string error, DateTime ActualDatetime)
        {
            string ShowTakePhoto = App.ServiceManager.GetConfigValue("ShowTakePhoto");
            double MinDistance = Convert.ToDouble(App.ServiceManager.GetConfigValue("minDistance"));
            error = "";


            if (location == null)
            {
                error = "Location not set";
            }
            else if (ShowTakePhoto == "Y" && data == null)
            {
                error = "Photo not taken";
            }
            else if (worker == null)
            {
                error = "Please select an employee";
            }
            else
            {
                // The chosen time is converted to UTC, while ActualDatetime is sent as given.
                App.ServiceManager.SubmitMovementAsync(User.username,
                         User.passwordHash, this.DateAndTime.ToUniversalTime(),
                        true, ActualDatetime, true, location.id, true,
                        clat, true, clong, true, comment, worker.id, true, this.data, movementType, true, null);
            }
        }

        /// <summary>
        /// The &amp;&amp; reads SubmitMovementResult only when the call finished without an error.
        /// </summary>
        private void Test_SubmitMovementCompleted(object sender, SubmitMovementCompletedEventArgs e)
        {
            try
            {
                string errorMSG = "Failed to submit information. Please try again.";
                // The error text is passed on every call, including a successful one; receivers
                // should check the success flag first. A failed call counts as not submitted.
                this.Completed?.Invoke(e.Error == null && e.SubmitMovementResult, errorMSG);
            }
            catch (Exception ex)
            {
                // An exception from a Completed handler stops here and goes no further.
                var x = ex.Message.ToString();
            }
        }

        public void ToggleMovement()
        {
            // Any type other than ClockOut flips to ClockOut.
            if (this.movementType == MovementTypeEnum.ClockOut)
            {
                this.movementType = MovementTypeEnum.ClockIn;
            }
            else
            {
                this.movementType = MovementTypeEnum.ClockOut;
            }

            this.PropChanged();
        }
    }

}
