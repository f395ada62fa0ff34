/*
 * Describes one U2F sign request: app id, relying-party id, server challenge and the registered
 * key handles with their versions. It posts the device's response back as form fields.
 */
using System.Collections.Generic;

namespace Telbezo.Identity.TokenClient
{
    public class U2FChallenge : ChallengeBase
    {
        public string AppId { get; set; }
        public string RpId { get; set; }
        public string Challenge { get; set; }
        public (string KeyHandle, string Version)[] Keys { get; set; }
        public U2FDeviceResponse DeviceResponse { get; set; }

        /// <summary>
        /// Holds the four values the caller copies from the key's signing response. Each is posted
        /// under a field of the same name.
        /// </summary>
        public class U2FDeviceResponse
        {
            public string ClientData { get; set; }
            public string SignatureData { get; set; }
            public string KeyHandle { get; set; }
            public string AuthenticatorData { get; set; }
        }

        internal override IEnumerable<KeyValuePair<string, string>> GetKVP_internal()
        {

            // All five fields are always sent after the token. With no DeviceResponse, the last
            // four carry null values.
            yield return new KeyValuePair<string, string>("Challenge", Challenge);
            yield return new KeyValuePair<string, string>("ClientData", DeviceResponse?.ClientData);
            yield return new KeyValuePair<string, string>("SignatureData", DeviceResponse?.SignatureData);
            yield return new KeyValuePair<string, string>("KeyHandle", DeviceResponse?.KeyHandle);
            yield return new KeyValuePair<string, string>("AuthenticatorData", DeviceResponse?.AuthenticatorData);
        }
    }
}
