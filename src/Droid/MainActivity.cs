/*
 * Android entry activity that prepares the platform before the shared Xamarin.Forms app starts. It
 * initializes Forms, Maps, Essentials and the current-activity plugin, fills App's static version
 * and OS fields, wires a ServiceManager around a SoapService, asks for camera permission, and only
 * then loads App. Permission results are forwarded to both permission libraries.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.App;
using Plugin.CurrentActivity;
using Android.Runtime;
using Plugin.Permissions;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using TMSApp.Helpers;
using TMSApp.Droid;

namespace TMSApp.Droid
{
     /// <summary>
     /// Locked to portrait, and because screen size and orientation changes are declared as
     /// handled, Android does not recreate the activity when they occur.
     /// </summary>
     [Activity(Label = "BravaRia TimeClock", Icon = "@drawable/Applogo", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsApplicationActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            global::Xamarin.Forms.Forms.SetTitleBarVisibility(this, Xamarin.Forms.AndroidTitleBarVisibility.Never);
            global::Xamarin.Forms.Forms.Init(this, bundle);
            global::Xamarin.FormsMaps.Init(this, bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);
            // VersionName and VersionCode come from the installed package's info, where flag 0
            // asks for no extra data; VersionCode is an int and is stored as text.
            App.VersionName = Android.App.Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Android.App.Application.Context.ApplicationContext.PackageName, 0).VersionName;
            App.VersionCode = Android.App.Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Android.App.Application.Context.ApplicationContext.PackageName, 0).VersionCode.ToString();
            App.OSName = "Andriod";
            // App code reaches the web service through this ServiceManager; the SoapService has no
            // endpoint until GetServiceURL or SetTMSAppWebService sets one.
            App.ServiceManager = new ServiceManager(new SoapService());

            CrossCurrentActivity.Current.Init(this, bundle);

            // The answer to request code 100 arrives in OnRequestPermissionsResult below.
            ActivityCompat.RequestPermissions(this, new String[] { Android.Manifest.Permission.Camera }, 100);

            this.ActionBar.SetIcon(Android.Resource.Color.Transparent);
            // Runs last so that App, created here, sees the static values assigned above.
            LoadApplication(new App());

        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Each library receives the same result so that a permission request made through
            // either one can complete.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        protected override void OnStart()
        {
            base.OnStart();
        }

        /// <summary>
        /// Hanldes the app's onstop event.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();

        }


        protected override void OnPause()
        {
            base.OnPause();


        }
        //OnResume for app restart
        protected override void OnResume()
        {
            base.OnResume();
        }
    }
}
