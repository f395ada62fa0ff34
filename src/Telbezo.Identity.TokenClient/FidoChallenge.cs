/*
 * Holds the assertion options read from a sign-in page, plus a response that the caller supplies,
 * and posts that response as a single form field.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Telbezo.Identity.TokenClient
{
    public class FidoChallenge : ChallengeBase
    {
        public string OptionsU2f { get; set; }
        public string OptionsFido2 { get; set; }
        public object Response { get; set; }

        internal override IEnumerable<KeyValuePair<string, string>> GetKVP_internal()
        {
            if (Response != null)
            {
                // The response is serialized to JSON and its UTF-8 bytes are base64-encoded. With
                // no response, only the token field is posted.
                string json = JsonSerializer.Serialize(Response);
                string base64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                yield return new KeyValuePair<string, string>("FidoResponse", base64);
            }
        }
    }
}
