using Xamarin.Forms;

namespace TMSApp.Helpers
{
    /// <summary>
    /// Reads the signed-in user's credentials from the Forms application property store; both keys
    /// must be set before either property is read.
    /// </summary>
    public class User
    {
        /// <summary>
        /// Username of the current logged in user
        /// </summary>
        public static string username 
        { 
            get => (string)Application.Current.Properties["username"]; 
        }

        /// <summary>
        /// PasswordHash used to authenticate the current logged in user
        /// </summary>
        public static byte[] passwordHash 
        { 
            get => (byte[]) Application.Current.Properties["password"]; 
        }
    }
}
