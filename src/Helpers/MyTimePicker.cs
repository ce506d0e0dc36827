/*
 * Extends the time picker with a bindable nullable time. A value is shown in 24-hour form and
 * copied into Time, while null swaps the format for an underscore placeholder. A user's change to
 * Time flows back into the nullable value.
 */
using System;
using Xamarin.Forms;

namespace TMSApp.Helpers
{
    public class MyTimePicker : TimePicker
    {
        public TimeSpan? NullableTime
        {
            get { return (TimeSpan?)GetValue(NullableDateProperty); }
            set
            {
                SetValue(NullableDateProperty, value);
                // Runs after SetValue, so the property-changed handling below has already reacted
                // to the new value before the display is refreshed.
                UpdateTime();
            }
        }

        public static readonly BindableProperty NullableDateProperty =
    BindableProperty.Create<MyTimePicker, TimeSpan?>(p => p.NullableTime, null, BindingMode.TwoWay);

        private string _format;

        private void UpdateTime()
        {
            if (NullableTime != null)
            {
                this.Format = "HH:mm";

                _format = "HH:mm";
                this.Time = NullableTime.Value;
            }
            else
            {
                _format = this.Format;
                this.Format = "__:__";
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            UpdateTime();
        }

        /// <summary>
        /// _format stays null until UpdateTime first runs, so a NullableTime change that arrives
        /// before then is replaced by the picker's current Time.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // update NullableTime when Time is updated from user
            if (propertyName == "Time")
                this.NullableTime = this.Time;

            // update NullabeTime from null to zero time
            if (propertyName == "NullableTime" && _format == null)
                this.NullableTime = this.Time;
        }
    }
}
