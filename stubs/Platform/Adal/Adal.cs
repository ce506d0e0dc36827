// Plain stand-in for ADAL (Microsoft.IdentityModel.Clients.ActiveDirectory), a sign-in service: no
// sign-in page is shown; the token it issues names the application (client ID) it was asked for,
// and the profile service of the stand-in service answers for that application's signed-in account.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class TokenCacheItem
    {
        public string Authority { get; set; }
    }

    public class TokenCache
    {
        readonly List<TokenCacheItem> items = new List<TokenCacheItem>();

        public IEnumerable<TokenCacheItem> ReadItems() => items;

        public void Clear() => items.Clear();

        internal void Add(string authority) => items.Add(new TokenCacheItem { Authority = authority });
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; internal set; }
    }

    public class PlatformParameters
    {
        public PlatformParameters(Android.App.Activity callerActivity) { }
    }

    public class AuthenticationContext
    {
        static readonly TokenCache cache = new TokenCache();

        public AuthenticationContext(string authority)
        {
            Authority = authority;
        }

        public string Authority { get; }

        public TokenCache TokenCache => cache;

        public Task<AuthenticationResult> AcquireTokenAsync(string resource, string clientId, Uri redirectUri, PlatformParameters parameters)
        {
            cache.Add(Authority);
            return Task.FromResult(new AuthenticationResult { AccessToken = clientId });
        }
    }
}
