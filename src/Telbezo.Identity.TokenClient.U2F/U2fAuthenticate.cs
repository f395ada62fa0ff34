/*
 * Signs one authentication challenge with a hardware key, in the same chain as U2fRegister:
 * global init, device list init, device discovery, then the authentication call that waits for a
 * touch. The first nonzero code is returned; buffers and the device list are freed and global
 * shutdown follows on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Telbezo.Identity.TokenClient.U2F
{
    public class U2fAuthenticate
    {
        private static readonly int responseLength = 2048;

        /// <summary>
        /// The origin is the challenge's AppId, the facet a U2F key signs for.
        /// </summary>
        public (U2FH_RC, U2fResponse) Authenticate(AuthenticationChallenge challenge)
        {
            U2fResponse u2fResponse = null;
            U2FH_RC ret = U2fHost.u2fh_global_init(U2FH_InitFlags.NONE);
            if (ret == 0)
            {
                IntPtr u2fhDevs = Marshal.AllocHGlobal(IntPtr.Size);
                IntPtr max = Marshal.AllocHGlobal(sizeof(int));
                IntPtr response = Marshal.AllocHGlobal(responseLength);
                // size_t in the header: pointer-sized.
                IntPtr responseLen = Marshal.AllocHGlobal(IntPtr.Size);
                IntPtr devs = IntPtr.Zero;
                try
                {
                    ret = U2fHost.u2fh_devs_init(u2fhDevs);
                    if (ret == 0)
                    {
                        devs = Marshal.ReadIntPtr(u2fhDevs);
                        ret = U2fHost.u2fh_devs_discover(devs, max);
                    }
                    if (ret == 0)
                    {
                        Marshal.WriteIntPtr(responseLen, (IntPtr)responseLength);
                        ret = U2fHost.u2fh_authenticate2(devs, U2fHost.Serialize(challenge), challenge.AppId, response, responseLen, U2FH_CmdFlags.U2FH_REQUEST_USER_PRESENCE);
                    }
                    if (ret == 0)
                    {
                        var responseJSON = Marshal.PtrToStringAnsi(response, (int)Marshal.ReadIntPtr(responseLen));
                        u2fResponse = JsonSerializer.Deserialize<U2fResponse>(responseJSON);
                    }
                }
                finally
                {
                    if (devs != IntPtr.Zero)
                    {
                        U2fHost.u2fh_devs_done(devs);
                    }
                    Marshal.FreeHGlobal(response);
                    Marshal.FreeHGlobal(responseLen);
                    Marshal.FreeHGlobal(u2fhDevs);
                    Marshal.FreeHGlobal(max);
                    U2fHost.u2fh_global_done();
                }
            }
            else
            {
                U2fHost.u2fh_global_done();
            }
            return (ret, u2fResponse);
        }
    }
}
