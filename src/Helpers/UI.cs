/*
 * Shared colours and small view factories for pages built in code: a label-and-control row, and a
 * button and an entry styled with those colours.
 */
using Xamarin.Forms;

namespace TMSApp.Helpers
{
    public static class UI
    {
        /// <summary>
        /// Each getter builds a new Color on every read, and the value never changes.
        /// </summary>
        public static Color BackgroundColour
        {
            get
            {
                return Color.FromRgb(52, 152, 219);
            }
        }

        public static Color BorderColour
        {
            get
            {
                // Integer channels run from 0 to 255, so alpha 102 gives about 40 percent opacity.
                return Color.FromRgba(120, 120, 120, 102);
            }
        }

        public static Color TextColor
        {
            get
            {
                return Color.FromRgb(10, 10, 10);
            }
        }

        /// <summary>
        /// Extension that puts a 100-unit-wide label five units to the left of the view, so rows
        /// built this way line up. A null view gives a row with only the label. Otherwise the view
        /// fills the remaining space. An entryWidthRequest of 0 leaves its width request alone, and
        /// any other value overrides it.
        /// </summary>
        public static StackLayout LabelForEntry(this View entry, string text, int entryWidthRequest = 0)
        {
            StackLayout layout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5
            };

            Label label = new Label
            {
                Text = text,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 100
            };

            layout.Children.Add(label);

            if (entry != null)
            {
                entry.HorizontalOptions = LayoutOptions.FillAndExpand;

                if (entryWidthRequest != 0)
                {
                    entry.WidthRequest = entryWidthRequest;
                }

                layout.Children.Add(entry);
            }

            return layout;
        }

        public static Label LabelForEntry(string text)
        {
            StackLayout layout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5
            };

            Label label = new Label
            {
                Text = text,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };

            // Only the label is returned, and it lacks the fixed 100-unit width of the overload
            // above.
            return label;
        }

        internal static Button NewButton(string text)
        {
            Button button = new Button
            {
                Text = text,
                CornerRadius = 0,
                BackgroundColor = UI.BackgroundColour,
                TextColor = Color.White,
                Margin = 4.0d
            };

            return button;
        }

        internal static Entry NewEntry(string placeHolder)
        {
            Entry entry = new Entry
            {
                Placeholder = placeHolder,
                TextColor = UI.TextColor,
            };

            return entry;
        }
    }
}
