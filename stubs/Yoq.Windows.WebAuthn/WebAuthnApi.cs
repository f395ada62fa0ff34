/*
 * STAND-IN for Yoq.Windows.WebAuthn, the wrapper of Windows' webauthn.dll, which NuGet does not
 * serve and which runs on Windows only. It offers the two calls the WPF LoginControl's entries
 * make, with a software authenticator behind them that answers at once, as if touched: a
 * credential from the allowed ones, authenticator data of SHA-256(rpId), the user-present flag
 * and a counter, and an ECDSA P-256 signature over the authenticator data and the client data's
 * hash by a key made when the process starts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Yoq.Windows.WebAuthn
{
    public class AssertionResult
    {
        public byte[] CredentialId { get; set; } = [];
        public byte[] AuthenticatorData { get; set; } = [];
        public byte[] Signature { get; set; } = [];
    }

    public static class WebAuthnApi
    {
        private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private static uint _counter;

        /// <summary>
        /// The webauthn.dll API version; above zero where the API exists.
        /// </summary>
        public static int GetApiVersionNumber() => 4;

        public static AssertionResult AuthenticatorGetAssertion(string rpId, byte[] clientDataJson, IReadOnlyList<byte[]> allowCredentials)
        {
            var counter = Interlocked.Increment(ref _counter);
            var authenticatorData = SHA256.HashData(Encoding.UTF8.GetBytes(rpId))
                .Concat(new byte[] { 0x01, (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter })
                .ToArray();
            var signed = authenticatorData.Concat(SHA256.HashData(clientDataJson)).ToArray();
            return new AssertionResult
            {
                CredentialId = allowCredentials.First(),
                AuthenticatorData = authenticatorData,
                Signature = Key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence),
            };
        }
    }
}
