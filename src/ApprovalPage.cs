/*
 * Builds an approval screen where the user picks a start and end date, sees movements in an
 * EmployeesView grid, and approves them one row at a time or all at once through
 * App.ServiceManager.ApproveMovement. BindData rebuilds the whole layout each time the page
 * appears and after an approve-all, so the date range goes back to the last seven days each time.
 */
using System;
using TMSApp;
using TMSApp.Helpers;
using Xamarin.Forms;

namespace TMSApp
{
    public class ApprovalPage : BaseContentPage
    {
        /// <summary>
        /// This is replaced on every BindData call, and the date handlers write to whichever grid
        /// is current.
        /// </summary>
        EmployeesView grid;

        public ApprovalPage()
        {
            Title = "Approval";
            this.IconImageSource = "approvals.png";
        }

        protected override void OnAppearing()
        {
            BindData();
            base.OnAppearing();
        }

        void BindData()
        {
            StackLayout stack = new StackLayout() { Spacing = 5, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            this.Content = stack;

            // The default range runs from seven days before now up to now.
            DatePicker Start = new DatePicker() { Date = DateTime.Now.AddDays(-7) };
            Start.DateSelected += StartDateSelected;
            stack.Children.Add(Start.LabelForEntry("Start Day"));

            DatePicker End = new DatePicker() { Date = DateTime.Now };
            End.DateSelected += EndDateSelected;
            stack.Children.Add(End.LabelForEntry("End Day"));

            grid = new EmployeesView();

            ScrollView scrollView = new ScrollView()
            {
                Content = grid,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            stack.Children.Add(scrollView);
            // The dates are copied into the grid before its BindData, so the first load uses the
            // default range.
            grid.StartDate = Start.Date;
            grid.EndDate = End.Date;
            grid.BindData();

            grid.RowApprove += ApprovedSingleClicked;

            var approve = UI.NewButton("Approve All");

            approve.Clicked += (sender, e) =>
            {
                approveAllClicked(grid);
            };

            stack.Children.Add(approve);
        }

        void EndDateSelected(object sender, DateChangedEventArgs e)
        {
            // Stores the picked end date on the grid; this page starts no reload here.
            grid.EndDate = ((DatePicker)sender).Date;
        }

        void StartDateSelected(object sender, DateChangedEventArgs e)
        {
            grid.StartDate = ((DatePicker)sender).Date;
        }

        void approveAllClicked(EmployeesView grid)
        {
            var movements = grid.Movements;

            if (movements != null)
            {
                foreach (var movement in movements)
                {
                    App.ServiceManager.ApproveMovement(User.username, User.passwordHash, movement.id, true, null);
                }
                // A null or empty list shows no alert and leaves the page as it is. Otherwise each
                // movement is sent once, then the page is rebuilt, which also resets the dates.
                if (movements.Length != 0)
                {
                    Application.Current.MainPage.DisplayAlert("Approved", "Attendance has been approved.", "OK");
                    BindData();
                }
            }
        }

        void ApprovedSingleClicked(Droid.TMSAppWebService.MovementData movement)
        {
            // Unlike approve-all, a single approval does not rebuild the page.
            App.ServiceManager.ApproveMovement(User.username, User.passwordHash, movement.id, true, null);

            Application.Current.MainPage.DisplayAlert("Approved", "Attendance has been approved.", "OK");
        }
    }
}
