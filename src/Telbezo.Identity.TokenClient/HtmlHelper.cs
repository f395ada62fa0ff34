/*
 * Pulls values out of raw HTML with regular expressions instead of a parser: an input's value by
 * name, a paragraph's inner text by id, and a form's action and inner markup by id. Each lookup
 * returns empty strings when nothing matches.
 */
using System;
using System.Text.RegularExpressions;

namespace Telbezo.Identity.TokenClient
{
    internal static class HtmlHelper
    {
        public static string GetValueByName(string html, string name)
        {
            var reInput = @"<input(?<attributes>.*?)((\/>)|(</input>))";
            var name_attr = $"name=\"{name}\"";
            var value_attr = @"value=""(?<value>.*?)""";

            var inputTagMatches = new Regex(reInput).Matches(html);
            foreach (Match inputTagMatch in inputTagMatches)
            {
                var attr = inputTagMatch.Groups["attributes"].Value;
                // Only the first input whose attributes contain the name counts. If that input has
                // no value attribute, the result is an empty string and later inputs are not
                // searched.
                if (new Regex(name_attr).IsMatch(attr))
                {
                    var valueMatch = new Regex(value_attr).Match(attr);
                    return valueMatch.Success ? System.Web.HttpUtility.HtmlDecode(valueMatch.Groups["value"].Value) : string.Empty;
                }
            }

            return string.Empty;
        }

        public static string GetPInnerTextById(string html, string id)
        {
            // The inner text needs at least one character. Without Singleline, the whole paragraph
            // element must sit on one line to match.
            var reP = @"<p(?<attributes>.*?)>(?<innerText>.+?)</p>";
            var id_attr = $"id=\"{id}\"";

            var pTagMatches = new Regex(reP).Matches(html);
            foreach (Match pTagMatch in pTagMatches)
            {
                var attr = pTagMatch.Groups["attributes"].Value;
                if (new Regex(id_attr).IsMatch(attr))
                {
                    return pTagMatch.Groups["innerText"].Value;
                }
            }

            return string.Empty;
        }

        public static (bool Success, string Action, string Value) GetFormById(string id, string html)
        {
            // The id attribute must come before the action attribute inside the form tag. The
            // match ignores case and may span lines, and the content stops at the first closing
            // form tag.
            var reForm = new Regex($@"<form(.*?)id=\""{id}\""(.*?)action=\""(?<action>.*?)\""(.*?)>(?<content>.*?)</form>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            var match = reForm.Match(html);
            if (match.Success)
            {
                return (true, match.Groups["action"].Value, match.Groups["content"].Value);
            }

            return (false, string.Empty, string.Empty);
        }
    }
}
