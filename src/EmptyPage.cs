/*
 * Provides BaseContentPage, the padded base class of the app's pages, and EmptyPage, a placeholder
 * built on it that shows a single label.
 */
using Xamarin.Forms;

namespace TMSApp
{
    public class EmptyPage : BaseContentPage
    {
		public EmptyPage()
		{
			var stackLayout = new StackLayout();
			var label = new Label
			{
				Text = "Empty Page"
			};
			Content = stackLayout;
			stackLayout.Children.Add(label);
		}
    }


    public class BaseContentPage : ContentPage
    {
        public BaseContentPage()
        {
            double offsetPlatform = 0;
            // iOS gets a top inset of 10, and Android or any other platform gets 0. On iOS the
            // padding is then (10, 10, 10, 5) for left, top, right and bottom.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    offsetPlatform = 10;
                    break;
                case Device.Android:
                    offsetPlatform = 0;
                    break;
            }

            double topPadding = offsetPlatform;
            
            Padding = new Thickness(10, topPadding, 10, 5);
        }
    }
}
