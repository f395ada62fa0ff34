/*
 * Succeeded outcome holding the string values gathered from the code redirect.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Telbezo.Identity.TokenClient
{
    public class TokenClientSucceededResult : TokenClientResult
    {
        /// <summary>
        /// These keys hold the idsrv cookie value and the server base URL, which SetCookie reads
        /// back.
        /// </summary>
        public static readonly string KeyIdsrvCookie = "idsrv_cookie";
        public static readonly string KeyIdsrvUrl = "idsrv_url";

        public TokenClientSucceededResult(IDictionary<string, string> values)
        {
            // ReadOnlyDictionary wraps the given dictionary rather than copying it, so later
            // changes to that dictionary show through.
            Values = new ReadOnlyDictionary<string, string>(values);
        }

        public IReadOnlyDictionary<string, string> Values { get; }


    }
}
