// Stand-in for Plugin.Permissions and Plugin.CurrentActivity: every permission is granted, and the
// activity's state changes are not reported.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Camera, Location }

    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current => PermissionsImplementation.Current;
    }

    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        /// <summary>
        /// Every permission is reported as Granted, while Plugin.Permissions reports the status
        /// Android holds for the app.
        /// </summary>
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(PermissionStatus.Granted);

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission) => Task.FromResult(false);

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions) =>
            Task.FromResult(permissions.ToDictionary(p => p, p => PermissionStatus.Granted));

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
    }
}

namespace Plugin.CurrentActivity
{
    public enum ActivityEvent { Created, Resumed, Paused, Destroyed, SaveInstanceState, Started, Stopped }

    public class ActivityEventArgs : EventArgs
    {
        public ActivityEvent Event { get; set; }
    }

    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public event EventHandler<ActivityEventArgs> ActivityStateChanged;

        /// <summary>
        /// The body is empty, so ActivityStateChanged is never raised, while Plugin.CurrentActivity
        /// registers for the activity's lifecycle callbacks here.
        /// </summary>
        public void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { }
    }
}
