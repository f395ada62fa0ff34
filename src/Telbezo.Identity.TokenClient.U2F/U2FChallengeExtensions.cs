using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Fido2NetLib;
using Fido2NetLib.Objects;

namespace Telbezo.Identity.TokenClient.U2F
{
    public static class U2FChallengeExtensions
    {
        /// <summary>
        /// One challenge per key handle of the user, so that any of the keys can answer.
        /// </summary>
        public static IEnumerable<AuthenticationChallenge> GetAuthChallenges(this U2FChallenge challenge)
        {
            return challenge.Keys.Select(x => new AuthenticationChallenge
            {
                Challenge = challenge.Challenge,
                Version = x.Version,
                KeyHandle = x.KeyHandle,
                AppId = challenge.AppId,
            });
        }

        /// <summary>
        /// The assertion request for a U2F challenge (its key handles, with the appid extension) or
        /// a FIDO challenge (the FIDO2 options, plus the U2F options' credentials and appid when
        /// set), with the client data of type webauthn.get for the origin.
        /// </summary>
        public static WebAuthnChallenge GetWebAuthnChallenge(this ChallengeBase challenge, string origin, int timeout)
        {
            AssertionOptions options;
            if (challenge is U2FChallenge u2f)
            {
                options = new AssertionOptions
                {
                    Challenge = Utils.Base64StringToByteArray(u2f.Challenge),
                    RpId = u2f.RpId,
                    AllowCredentials = u2f.Keys.Select(x => new PublicKeyCredentialDescriptor(Utils.Base64StringToByteArray(x.KeyHandle))).ToList(),
                    Extensions = new AuthenticationExtensionsClientInputs { AppID = u2f.AppId },
                };
            }
            else if (challenge is FidoChallenge fido)
            {
                options = AssertionOptions.FromJson(fido.OptionsFido2);
                if (!string.IsNullOrEmpty(fido.OptionsU2f))
                {
                    var optionsU2f = AssertionOptions.FromJson(fido.OptionsU2f);
                    options.AllowCredentials = options.AllowCredentials.Concat(optionsU2f.AllowCredentials).ToList();
                    options.Extensions ??= new AuthenticationExtensionsClientInputs();
                    options.Extensions.AppID = optionsU2f.Extensions?.AppID;
                }
            }
            else
            {
                throw new ArgumentException($"{challenge.GetType().Name} is answered without WebAuthn", nameof(challenge));
            }
            options.Timeout = (ulong)timeout;

            var clientData = new { type = "webauthn.get", challenge = Utils.ByteArrayToBase64String(options.Challenge), origin };
            return new WebAuthnChallenge { Options = options, ClientDataJson = JsonSerializer.SerializeToUtf8Bytes(clientData) };
        }
    }
}
