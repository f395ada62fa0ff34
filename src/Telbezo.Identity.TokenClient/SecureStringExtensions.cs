using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Telbezo.Identity.TokenClient
{
    public static class SecureStringExtensions
    {
        public static string ConvertToUnsecureString(this SecureString secureString)
        {
            IntPtr unmanaged = IntPtr.Zero;
            try
            {
                unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                // The plain copy in unmanaged memory is wiped before it is released.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }
    }
}
