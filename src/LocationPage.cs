/*
 * Shows the server's locations as map pins and as a picker of the same names. It keeps a shared
 * MovementViewModel updated with the user's coordinates, the chosen Location and, where geofencing
 * allows, the UserLocation. The constructor loads locations and config, starts a one-off fix and
 * subscribes to continuous position updates. OnAppearing then asks for permission and picks the
 * nearest location if none is chosen. Pin taps, picker choices and position updates all end in
 * SelectedIndexChanged, which either checks the geofence through SetUserLocation or moves to
 * another tab. Distances are great-circle kilometres from DistanceBetweenPlaces.
 */
using Plugin.CurrentActivity;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Position = Xamarin.Forms.Maps.Position;
using Preferences = Xamarin.Essentials.Preferences;

namespace TMSApp
{
    public class LocationPage : BaseContentPage
    {
        /// <summary>
        /// Items hold the location names in the same order as locations, so a picker index is also
        /// an index into that array.
        /// </summary>
        private readonly Picker selectLocation;
        private readonly Map mapView;
        /// <summary>
        /// Loaded once in the constructor; every index used by the picker, the pins and the
        /// distance dictionaries refers to this array.
        /// </summary>
        private readonly LocationData[] locations;
        private readonly MovementViewModel model;
        /// <summary>
        /// Geofence radius, compared against DistanceBetweenPlaces results, so it is read as
        /// kilometres.
        /// </summary>
        private readonly double minDistance;
        /// <summary>
        /// Latest fix, set by GetCurrentloc, CheckPermission or Locator_PositionChanged; null until
        /// one arrives, and SetUserLocation skips its check while it is null.
        /// </summary>
        private Plugin.Geolocator.Abstractions.Position userLocation;
        /// <summary>
        /// Last position handled by Locator_PositionChanged; starts as the default (0,0), which
        /// that handler treats as not yet set.
        /// </summary>
        private Xamarin.Forms.Maps.Position currentPosition;
        private const Double PIx = 3.141592653589793;
        /// <summary>
        /// Mean Earth radius in kilometres, so every distance comes out in kilometres.
        /// </summary>
        private const Double RADIUS = 6371;
        private const double SG_LAT = 1.28944;
        private const double SG_LONG = 103.84998;
        /// <summary>
        /// Distance stored by SetUserLocation when a chosen location is out of range; zero until
        /// then, and read by CheckPermission.
        /// </summary>
        double FDistance;
        /// <summary>
        /// True while a selection change comes from a pin tap, so the change handler does not
        /// switch tabs.
        /// </summary>
        bool frommap = false;
        /// <summary>
        /// Read once when the page is created; a failed geofence check only clears UserLocation
        /// when this value is exactly "Y".
        /// </summary>
        string globalGeofence = App.ServiceManager.GetConfigValue("globalGeofence");
        public LocationPage(MovementViewModel model)
        {
            Title = "Location";
            IconImageSource = "location.png";
            this.model = model;
            var mainStackLayout = new StackLayout() { Spacing = 5 };
            // The layout is attached before it is filled. The EnableGeofence preference that
            // follows is rewritten from server config each time the page is built, and it later
            // decides what SelectLocation_SelectedIndexChanged does.
            Content = mainStackLayout;

            //Set Location settings from server config
            if (App.ServiceManager.GetConfigValue("GlobalGeofence") == "Y")
                Preferences.Set("EnableGeofence", true);
            else
                Preferences.Set("EnableGeofence", false);

            // Starts centred on the fixed SG_LAT/SG_LONG point with a 10-mile radius; OnAppearing
            // and position updates later recentre on the user with a 2 km radius.
            mapView = new Map(MapSpan.FromCenterAndRadius(new Position(SG_LAT, SG_LONG), Distance.FromMiles(10)))
            {
                IsShowingUser = true,
                HeightRequest = 100,
                WidthRequest = 960,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            mapView.HasZoomEnabled = true;
            mapView.HasScrollEnabled = true;

            mapView.MapType = Xamarin.Forms.Maps.MapType.Street;
            mainStackLayout.Children.Add(mapView);

            selectLocation = new Picker
            {
                Title = "Location",
                FontSize = 20,
                FontFamily = "Helvetica",
                HeightRequest = 50
            };
            locations = App.ServiceManager.GetLocations();
            var value = App.ServiceManager.GetConfigValue("minDistance");
            minDistance = Convert.ToDouble(value);
            var locator = CrossGeolocator.Current;

            // Not awaited: the constructor carries on while the fix is fetched, and the model
            // coordinates are filled in later.
            GetCurrentloc();

            foreach (var item in locations)
            {
                selectLocation.Items.Add(item.name);
                // Each location becomes a pin labelled with its name; Pin_Clicked relies on that
                // label to find the location again.
                var pin = new Xamarin.Forms.Maps.Pin
                {
                    Label = item.name,
                    Type = PinType.Place,
                    Position = new Position((double)item.clat, (double)item.clong),
                    Address = item.addressOne + System.Environment.NewLine + item.addressTwo
                };
                pin.Clicked += Pin_Clicked;
                mapView.Pins.Add(pin);


            }

            mainStackLayout.Children.Add(selectLocation);

            // Removing before adding keeps this page's handler from being attached twice to the
            // shared CrossGeolocator.Current instance.
            locator.PositionChanged -= Locator_PositionChanged;
            locator.PositionChanged += Locator_PositionChanged;
            // Started without awaiting; the arguments ask for updates no more often than every 100
            // ticks and only after a move of 50 metres.
            if (!locator.IsListening)
                locator.StartListeningAsync(TimeSpan.FromTicks(100), 50);

            // Every change of SelectedIndex, whether from the user, a pin tap or code on this
            // page, passes through this handler.
            selectLocation.SelectedIndexChanged += SelectLocation_SelectedIndexChanged;

            CrossCurrentActivity.Current.ActivityStateChanged += Current_ActivityStateChanged; ;

        }

        /// <summary>
        /// Hides the user marker when the Android activity pauses, stops or is destroyed;
        /// Locator_PositionChanged turns it back on at the next new position.
        /// </summary>
        private void Current_ActivityStateChanged(object sender, ActivityEventArgs e)
        {
            if (e.Event == ActivityEvent.Paused || e.Event == ActivityEvent.Stopped || e.Event == ActivityEvent.Destroyed)
            {
                mapView.IsShowingUser = false;
            }
        }



        /// <summary>
        /// Runs each time the page appears. CheckPermission may fetch a fresh fix and pick the
        /// nearest location, and the map then centres on that fix with a 2 km radius.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await CheckPermission();

            if (userLocation != null)
            {
                mapView.MoveToRegion(MapSpan.FromCenterAndRadius(
                      new Position(userLocation.Latitude,
                      userLocation.Longitude),
                     Distance.FromKilometers(2)));
            }
        }

        /// <summary>
        /// Fetches one fix if permission is already granted and copies it into the model's
        /// clat/clong as decimals. If there is no permission and no earlier fix, reading
        /// userLocation throws and the empty catch leaves the model unchanged.
        /// </summary>
        public async void GetCurrentloc()
        {
            try
            {
                if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location) == PermissionStatus.Granted)
                {
                    // Waits up to 10 seconds for a fix; the catch swallows a time-out.
                    var position = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(10000));

                    userLocation = position;
                }
                model.clat = (decimal)userLocation.Latitude;
                model.clong = (decimal)userLocation.Longitude;
            }
            catch
            {
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Asks for location permission when needed, then takes a fix. Only while nothing is
        /// selected does it choose the nearest of all locations, whatever minDistance is.
        /// </summary>
        async Task CheckPermission()
        {
            try
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                if (status != PermissionStatus.Granted)
                {
                    // The explanation is shown first when the platform says one should be shown,
                    // and the request is made either way.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        await DisplayAlert("Location Permissions Required", "Please grant permission in location settings.", "OK");
                    }

                    var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });

                    //Best practice to always check that the key exists
                    if (results.ContainsKey(Permission.Location))
                        status = results[Permission.Location];
                }


                if (status == PermissionStatus.Granted)
                {
                    var position = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(10000));
                    userLocation = position;
                    if (selectLocation.SelectedIndex < 0)
                    {
                        // Maps location index to distance in km from the user; unlike
                        // Locator_PositionChanged, every location is included, not just those
                        // within minDistance.
                        Dictionary<int, double> distance = new Dictionary<int, double>();
                        for (int i = 0; i < locations.Length; i++)
                        {
                            var dist = DistanceBetweenPlaces((double)locations[i].clong, (double)locations[i].clat, userLocation.Longitude, userLocation.Latitude);
                            distance.Add(i, dist);
                        }

                        if (distance.Count > 0)
                        {
                            // OrderBy sorts ascending and is stable, so the nearest wins and ties
                            // go to the lower index. Example: distances {0: 3.2, 1: 0.4, 2: 0.4}
                            // select index 1.
                            var key = distance.OrderBy(x => x.Value).FirstOrDefault();
                            // Setting the index raises SelectedIndexChanged before the next line
                            // runs, so the UserLocation assigned below overrides whatever the
                            // handler set.
                            selectLocation.SelectedIndex = key.Key;
                            if (FDistance > minDistance && globalGeofence == "Y")
                                model.UserLocation = null;
                            else
                                model.UserLocation = locations[key.Key];
                        }

                    }
                }
                else if (status != PermissionStatus.Unknown)
                {
                    // Any answer other than Granted or Unknown ends here.
                    await DisplayAlert("Location Denied", "You cannot use the App due to Location settings permissions. Please grant permission in location settings. ", "OK");
                }

            }
            catch (Exception ex)
            {
                // Every failure, including a fix that times out, is only written to debug output.
                Debug.WriteLine("Error: " + ex);
            }
        }

        /// <summary>
        /// Finds the location by pin label and selects it with frommap set, so the change handler
        /// skips tab navigation. With duplicate names the first match wins, and a label with no
        /// match selects nothing.
        /// </summary>
        private void Pin_Clicked(object sender, EventArgs e)
        {
            frommap = false;
            var pin = (Xamarin.Forms.Maps.Pin)sender;
            for (int i = 0; i < locations.Length; i++)
            {
                if (locations[i].name == pin.Label)
                {
                    frommap = true;
                    selectLocation.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Records the picked location on the model. With geofencing enabled it checks the pick
        /// against the current fix; otherwise it moves to another tab unless the pick came from a
        /// pin.
        /// </summary>
        private void SelectLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            model.Location = locations[selectLocation.SelectedIndex];
            // A missing preference counts as enabled.
            if (Preferences.Get("EnableGeofence", true))
                SetUserLocation(model.Location);
            else
            {
                try
                {
                    // just to make sure it's navigated from Picker 
                    if (frommap == false)
                    {
                        //once select location, navigate to clockin tab.
                        var tabbedPage = this.Parent.Parent as TabbedPage;
                        // Parent.Parent is expected to be the MainPage tabs, with this page
                        // wrapped in a NavigationPage; Children[1] is the Clock In tab added right
                        // after it.
                        if (model.Location != null)
                            tabbedPage.CurrentPage = tabbedPage.Children[1];
                        else
                            tabbedPage.CurrentPage = tabbedPage.Children[0];
                    }
                }
                catch (Exception fail)
                {
                    // Any failure, such as a parent that is not a TabbedPage, is dropped and the
                    // selection stays.
                    var err = fail.Message;
                    frommap = false;
                }
            }

            // Cleared on every path so the next change is treated as coming from the picker.
            frommap = false;
        }

        /// <summary>
        /// Without a fix, UserLocation is left as it was. Example with minDistance 0.5 and
        /// globalGeofence "Y": a location 0.8 km away stores FDistance 0.8, shows the warning and
        /// clears UserLocation, while one 0.3 km away becomes UserLocation.
        /// </summary>
        private void SetUserLocation(LocationData location)
        {
            if (userLocation != null)
            {
                var distance = DistanceBetweenPlaces((double)location.clong, (double)location.clat, userLocation.Longitude, userLocation.Latitude);
                if (distance > minDistance && globalGeofence == "Y")
                {
                    FDistance = distance;
                    // Shown through the app's main page and not awaited.
                    App.Current.MainPage.DisplayAlert("Warning", "You are outside the range of selected region " + location.name, "OK");
                    model.UserLocation = null;
                }
                else
                    model.UserLocation = location;
            }
        }

        /// <summary>
        /// Stores each geolocator update. When it differs from the last handled position, the map
        /// recentres and the nearest location within minDistance is selected. The model's
        /// clat/clong are refreshed on every update, whether or not it moved.
        /// </summary>
        private void Locator_PositionChanged(object sender, PositionEventArgs e)
        {
            userLocation = e.Position;
            var pos = new Xamarin.Forms.Maps.Position(e.Position.Latitude, e.Position.Longitude);
            // The default is (0,0), so the first update always counts as a move.
            if (currentPosition == default || !(currentPosition.Equals(pos)))
            {
                mapView.MoveToRegion(MapSpan.FromCenterAndRadius(
                     pos,
                    Distance.FromKilometers(2)));
                mapView.IsShowingUser = true;
                Dictionary<int, double> distance = new Dictionary<int, double>();
                for (int i = 0; i < locations.Length; i++)
                {
                    var dist = DistanceBetweenPlaces((double)locations[i].clong, (double)locations[i].clat, pos.Longitude, pos.Latitude);
                    // Only locations closer than minDistance are candidates; if none qualify, the
                    // current selection and UserLocation are kept.
                    if (dist < minDistance)
                        distance.Add(i, dist);
                }

                if (distance.Count > 0)
                {
                    var key = distance.OrderBy(x => x.Value).FirstOrDefault();
                    // Setting the same index again does not raise SelectedIndexChanged, so staying
                    // near one location does not repeat the geofence check or the tab switch.
                    selectLocation.SelectedIndex = key.Key;
                    model.UserLocation = locations[key.Key];
                }
            }
            currentPosition = new Xamarin.Forms.Maps.Position(e.Position.Latitude, e.Position.Longitude);
            model.clat = (decimal)currentPosition.Latitude;
            model.clong = (decimal)currentPosition.Longitude;
        }
        /// <summary>
        /// Haversine great-circle distance in kilometres, taking longitude before latitude.
        /// Example: (lon 0, lat 0) to (lon 0, lat 1) gives dLat 0.017453 rad, a ≈ 7.615e-5, c ≈
        /// 0.017453 and d ≈ 111.19 km.
        /// </summary>
        public static Double DistanceBetweenPlaces(double lon1, double lat1, double lon2, double lat2)
        {
            double dLat = Radians(lat2 - lat1);
            double dLon = Radians(lon2 - lon1);

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // The atan2 form keeps c accurate when a is close to 0 or 1.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            double d = RADIUS * c;
            return d;
        }
        /// <summary>
        /// Degrees to radians; for example 90 gives about 1.5708.
        /// </summary>
        public static Double Radians(double x)
        {
            return x * PIx / 180;
        }
    }
}
