using System;

namespace Telbezo.Identity.TokenClient.U2F
{
    public static class Utils
    {
        /// <summary>
        /// Websafe base64 without padding, the encoding U2F uses for every binary value.
        /// </summary>
        public static string ByteArrayToBase64String(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64StringToByteArray(string websafe)
        {
            var base64 = websafe.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
