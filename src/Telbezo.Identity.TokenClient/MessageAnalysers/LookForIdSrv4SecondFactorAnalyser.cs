/*
 * Scans a 200 page for three kinds of second-factor prompt and returns them together as a
 * challenge result, or null when none is found. The kinds are a one-time password form, U2F key
 * lists grouped by appId, and FIDO assertion options. Each finder lazily yields challenges whose
 * form action and anti-forgery token are read through HtmlHelper. Actions that start with a slash
 * are then made absolute using the request's scheme and authority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telbezo.Identity.TokenClient.MessageAnalysers
{
    internal class LookForIdSrv4SecondFactorAnalyser : IMessageAnalyser
    {
        public async Task<TokenClientResult> Analyse(HttpResponseMessage response, CookieContainer cookieContainer)
        {
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();

                // Union compares these objects by reference, so every challenge is kept. ToArray
                // runs the lazy finders once, so the rewritten actions stay on the same objects
                // placed in the result; enumerating again would build fresh ones.
                var items = LookForOtpChallenges(content)
                    .Union(LookForU2fChallenges(content))
                    .Union(LookForFidoChallenges(content)).ToArray();
                foreach (var item in items.Where(x => x.Action.StartsWith("/")))
                {
                    item.Action = response.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Authority) + item.Action;
                }

                if (items.Any())
                {
                    return new TokenClient2FChallengeResult
                    {
                        Challenges = items
                    };
                }
            }

            return null;
        }

        internal IEnumerable<ChallengeBase> LookForOtpChallenges(string page)
        {
            // The OTP field is posted under the name "OTP" whatever OtpName holds. When the form
            // is absent, no challenge is yielded.
            var form = HtmlHelper.GetFormById("OTPResponse", page);
            if (form.Success)
            {
                yield return new OTPChallenge
                {
                    Action = form.Action,
                    RequestVerificationToken = HtmlHelper.GetValueByName(form.Value, "__RequestVerificationToken"),
                    OtpName = "OTP"
                };
            }
        }

        internal IEnumerable<ChallengeBase> LookForU2fChallenges(string page)
        {
            // Splits the page into one segment per element with id="appId". The appid group is the
            // text up to the next '<', and the content runs to the next appId or the end. Each
            // segment is searched separately for its own form, keys and rpId.
            var reAppId = new Regex(@"id=""appId"".*?>(?<appid>.*?)<(?<content>.*?)(?=($|id=""appId""))", RegexOptions.Singleline | RegexOptions.IgnoreCase);

            foreach (Match appIdMatch in reAppId.Matches(page))
            {
                var content = appIdMatch.Groups["content"].Value;

                var form = HtmlHelper.GetFormById("SignResponse", content);

                var reKeys = new Regex(@"<table .*?id=""keys"".*?>(?<content>.*?)<\/table>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                var keys = new List<(string, string)>();
                var keysMatch = reKeys.Match(content);
                if (keysMatch.Success)
                {
                    // Each row must hold exactly two cells, key handle then version, with only
                    // whitespace between the tags.
                    var reKey = new Regex(@"<tr>(( |\t|\r|\n)*)<td>((?<keyhandle>.*?))<\/td>(( |\t|\r|\n)*)<td>((?<version>.*?))<\/td>(( |\t|\r|\n)*)<\/tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

                    foreach (Match keyMatch in reKey.Matches(keysMatch.Groups["content"].Value))
                    {
                        keys.Add((keyMatch.Groups["keyhandle"].Value, keyMatch.Groups["version"].Value));
                    }
                }

                // A segment without any key rows yields no challenge, even when it has a form.
                if (keys.Any())
                {
                    var reRpId = new Regex(@"id=""rpId"".*?>(?<rpId>.*?)<(?<content>.*?)(?=($|id=""rpId""))",
                        RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    // The rpId is the text up to the next '<' after the first rpId element in the
                    // segment, or empty when there is none.
                    var rpIdMatch = reRpId.Match(content);
                    var rpIdContent = rpIdMatch.Success ? rpIdMatch.Groups["rpId"].Value : string.Empty;

                    yield return new U2FChallenge
                    {
                        Action = form.Action,
                        RequestVerificationToken = HtmlHelper.GetValueByName(form.Value, "__RequestVerificationToken"),

                        AppId = appIdMatch.Groups["appid"].Value,
                        RpId = rpIdContent,
                        Challenge = HtmlHelper.GetValueByName(form.Value, "Challenge"),

                        Keys = keys.ToArray()
                    };
                }
            }

            yield break;
        }

        internal IEnumerable<ChallengeBase> LookForFidoChallenges(string page)
        {
            var optionsU2f = HtmlHelper.GetPInnerTextById(page, "assertionOptionsU2f");
            var optionsFido2 = HtmlHelper.GetPInnerTextById(page, "assertionOptionsFido2");

            // Either non-empty options paragraph is enough. If the SignResponse form is missing,
            // Action and the token are empty strings.
            if (!string.IsNullOrEmpty(optionsU2f) || !string.IsNullOrEmpty(optionsFido2))
            {
                var form = HtmlHelper.GetFormById("SignResponse", page);

                yield return new FidoChallenge
                {
                    OptionsU2f = optionsU2f,
                    OptionsFido2 = optionsFido2,
                    Action = form.Action,
                    RequestVerificationToken = HtmlHelper.GetValueByName(form.Value, "__RequestVerificationToken"),
                };
            }

            yield break;
        }
    }
}
