/*
 * Registers a hardware key by chaining native library calls: global init, device list init, device
 * discovery, then a registration call that waits for a touch. Each step runs only if the one
 * before returned zero, and that first nonzero code is what gets returned. All unmanaged buffers
 * are freed in the finally block, and global shutdown follows on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Telbezo.Identity.TokenClient.U2F
{
    public class U2fRegister : IDisposable
    {
        //https://fidoalliance.org/specs/fido-u2f-v1.1-id-20160915/fido-u2f-raw-message-formats-v1.1-id-20160915.html#registration-response-message-success
        //1 byte (0x05) + 65 bytes (PublicKey) + 1 byte (KeyHandle length),
        //up to 127 bytes (KeyHandle), and a certificate and at least one byte of signature.
        private static readonly int responseLength = 2048;
        public (U2FH_RC, RegistrationRespose) Register(RegistrationChallenge challenge, string origin)
        {
            RegistrationRespose registrationRespose = null;
            // Zero means success throughout; global shutdown still runs afterwards even if this
            // init fails.
            U2FH_RC ret = U2fHost.u2fh_global_init(U2FH_InitFlags.NONE);
            if (ret == 0)
            {
                IntPtr u2fhDevs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                IntPtr max = Marshal.AllocHGlobal(sizeof(int));
                // The library writes the registration response JSON into this 2048-byte buffer.
                IntPtr response = Marshal.AllocHGlobal(responseLength);
                IntPtr responseLen = Marshal.AllocHGlobal(sizeof(int));
                IntPtr devs = IntPtr.Zero;
                try
                {
                    ret = U2fHost.u2fh_devs_init(u2fhDevs);

                    if (ret == 0)
                    {
                        devs = Marshal.ReadIntPtr(u2fhDevs);


                        ret = U2fHost.u2fh_devs_discover(devs, max);

                        if (ret == 0)
                        {
                            // The capacity goes in here, and the library overwrites it with the
                            // number of bytes it actually wrote.
                            Marshal.WriteInt32(responseLen, responseLength);
                            string inputJson = U2fHost.Serialize(challenge);
                            ret = U2fHost.u2fh_register2(devs, inputJson, origin, response, responseLen, U2FH_CmdFlags.U2FH_REQUEST_USER_PRESENCE);

                            if (ret == 0)
                            {
                                // Reads exactly the returned length, so the string does not depend
                                // on a terminating zero.
                                var responseJSON = Marshal.PtrToStringAnsi(response, Marshal.ReadInt32(responseLen));
                                // On an empty string the response stays null while the returned
                                // code is still zero.
                                if (!string.IsNullOrEmpty(responseJSON))
                                {
                                    registrationRespose = JsonSerializer.Deserialize<RegistrationRespose>(responseJSON);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The device list is set only after device init succeeds, so it is released
                    // only in that case.
                    if (devs != IntPtr.Zero)
                    {
                        U2fHost.u2fh_devs_done(devs);
                        devs = IntPtr.Zero;
                    }
                    //Freed allocations
                    Marshal.FreeHGlobal(response);
                    Marshal.FreeHGlobal(responseLen);
                    Marshal.FreeHGlobal(u2fhDevs);
                    Marshal.FreeHGlobal(max);
                    //Called once after all fido2 usage.
                    U2fHost.u2fh_global_done();
                }

            }
            else
            {
                U2fHost.u2fh_global_done();
            }
            return (ret, registrationRespose);
        }

        #region IDispose

        private bool disposedValue;
        /// <summary>
        /// Holds no resources; it only sets the flag, so repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        ~U2fRegister()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
