using System.Security.Cryptography;

namespace System.Windows.Forms
{
    public enum HighDpiMode { PerMonitorV2 = 3 }
}

namespace RangeRat.Cam
{
    /// <summary>Members of newer .NET that Polyfill doesn't supply for net48.</summary>
    internal static class Net48
    {
        extension(System.Windows.Forms.Application)
        {
            /// <summary>net48 takes DPI awareness from the manifest or App.config instead, so
            /// this sets nothing and says so.</summary>
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(source);
            }
        }
    }
}
