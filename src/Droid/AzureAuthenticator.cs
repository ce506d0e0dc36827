/*
 * Signs a user in through ADAL and signs them out, and the assembly attribute registers it with
 * the Xamarin.Forms DependencyService so shared code can resolve it. Authenticate builds an
 * authentication context, keeps it in a field and stores the acquired result in
 * App.AuthenticationResult. LogoutAsync clears that same context's token cache and the WebView
 * cookies, so it depends on Authenticate having run first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Xamarin.Forms;

[assembly: Dependency(typeof(TMSApp.Droid.AzureAuthenticator))]

namespace TMSApp.Droid
{
    /// <summary>
    /// Azure Authenticator
    /// </summary>
    internal class AzureAuthenticator
    {
        /// <summary>
        /// Replaced on every Authenticate call and read by LogoutAsync; null until Authenticate
        /// runs.
        /// </summary>
        private AuthenticationContext authContext;

        public async Task<AuthenticationResult> Authenticate(string tenantUrl, string graphResourceUri, string ApplicationID, string ReturnUrl)
        {
            try
            {
                // determine authority context.  Initialize with tenantUrl.
                authContext = new AuthenticationContext(tenantUrl);

                // if any token is cached, reuse the authority of the first cached item.
                if (
                    authContext.TokenCache.ReadItems()
                        .Count()
                        > 0)
                {
                    // Rebuilds the context with the first cached token's authority, so the token
                    // request runs under the authority that token was issued for rather than
                    // tenantUrl.
                    authContext = new AuthenticationContext(
                        authContext.TokenCache.ReadItems()
                            .FirstOrDefault()
                            .Authority);
                }

                return App.AuthenticationResult = await authContext.AcquireTokenAsync(graphResourceUri, ApplicationID, new Uri(ReturnUrl), new PlatformParameters((Activity)Forms.Context));
            }
            catch (Exception)
            {
                // Any exception yields null instead of propagating, including one thrown when
                // ReturnUrl is not a valid Uri.
                return null;
            }

        }

        public async Task<bool> LogoutAsync()
        {
            authContext.TokenCache.Clear();
            Android.Webkit.CookieManager.Instance.RemoveAllCookie();
            return true;
        }
    }
}
