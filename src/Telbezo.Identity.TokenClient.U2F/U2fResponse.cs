using System.Text.Json.Serialization;

namespace Telbezo.Identity.TokenClient.U2F
{
    /// <summary>
    /// libu2f-host's answer to an authentication, the values in websafe base64.
    /// </summary>
    public class U2fResponse
    {
        [JsonPropertyName("signatureData")]
        public string SignatureData { get; set; }

        [JsonPropertyName("clientData")]
        public string ClientData { get; set; }

        [JsonPropertyName("keyHandle")]
        public string KeyHandle { get; set; }
    }
}
