/*
 * Carries a one-time code. It is posted under the fixed name "OTP", and only when non-empty.
 */
using System.Collections.Generic;

namespace Telbezo.Identity.TokenClient
{
    public class OTPChallenge : ChallengeBase
    {
        public string OtpName { get; set; }
        public string Otp { get; set; }

        internal override IEnumerable<KeyValuePair<string, string>> GetKVP_internal()
        {
            if (!string.IsNullOrEmpty(Otp))
            {
                yield return new KeyValuePair<string, string>("OTP", Otp);
            }
        }
    }
}
