using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Telbezo.Identity.TokenClient.U2F
{
    /// <summary>
    /// The calls into Yubico's native libu2f-host (u2f-host.h).
    /// </summary>
    public static class U2fHost
    {
        private const string Library = "libu2f-host";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        [DllImport(Library)]
        public static extern U2FH_RC u2fh_global_init(U2FH_InitFlags flags);

        [DllImport(Library)]
        public static extern void u2fh_global_done();

        [DllImport(Library)]
        public static extern U2FH_RC u2fh_devs_init(IntPtr devs);

        [DllImport(Library)]
        public static extern U2FH_RC u2fh_devs_discover(IntPtr devs, IntPtr max_index);

        [DllImport(Library)]
        public static extern void u2fh_devs_done(IntPtr devs);

        [DllImport(Library)]
        public static extern U2FH_RC u2fh_register2(IntPtr devs, string challenge, string origin, IntPtr response, IntPtr response_len, U2FH_CmdFlags flags);

        [DllImport(Library)]
        public static extern U2FH_RC u2fh_authenticate2(IntPtr devs, string challenge, string origin, IntPtr response, IntPtr response_len, U2FH_CmdFlags flags);

        /// <summary>
        /// The challenge JSON libu2f-host reads: camel-case names such as challenge, version,
        /// keyHandle and appId.
        /// </summary>
        public static string Serialize(object challenge)
        {
            return JsonSerializer.Serialize(challenge, challenge.GetType(), JsonOptions);
        }
    }
}
