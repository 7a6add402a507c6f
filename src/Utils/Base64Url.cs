using System;

namespace EldeTor.Licensing.Utils
{
    /// <summary>
    /// Base64 with '-' and '_' in place of '+' and '/' and the '=' padding left off.
    /// </summary>
    public static class Base64Url
    {
        public static byte[] FromBase64ForUrlString(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
