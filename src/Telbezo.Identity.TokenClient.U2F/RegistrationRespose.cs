using System.Text.Json.Serialization;

namespace Telbezo.Identity.TokenClient.U2F
{
    /// <summary>
    /// libu2f-host's answer to a registration, both values in websafe base64.
    /// </summary>
    public class RegistrationRespose
    {
        [JsonPropertyName("registrationData")]
        public string RegistrationData { get; set; }

        [JsonPropertyName("clientData")]
        public string ClientData { get; set; }
    }
}
