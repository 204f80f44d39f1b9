using System;

namespace Zalrevik.License
{
    /// <summary>
    /// A licence call that failed. Code is the server's error code, else the HTTP status, else
    /// "offline" when the server could not be reached.
    /// </summary>
    public class ZalrevikLicenseException : Exception
    {
        public string Code { get; }

        public ZalrevikLicenseException(string code, Exception inner = null)
            : base("The license request failed (code " + code + ").", inner)
        {
            Code = code;
        }
    }
}
