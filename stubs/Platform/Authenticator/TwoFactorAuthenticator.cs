// Stand-in for Google.Authenticator (not served for this platform): checks a time-based code,
// handing on to Otp.NET.
using System;
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        /// <summary>True when the code is the TOTP of the key's UTF-8 bytes now, or within the tolerance's whole 30-second steps.</summary>
        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, TimeSpan timeTolerance)
        {
            int steps = (int)(timeTolerance.TotalSeconds / 30);
            return new Totp(Encoding.UTF8.GetBytes(accountSecretKey)).VerifyTotp(twoFactorCodeFromClient ?? "", out _, new VerificationWindow(steps, steps));
        }
    }
}
