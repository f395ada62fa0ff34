namespace Telbezo.Identity.TokenClient.U2F
{
    /// <summary>
    /// One key handle of a U2F challenge, as libu2f-host signs it.
    /// </summary>
    public class AuthenticationChallenge
    {
        public string Challenge { get; set; }
        public string Version { get; set; }
        public string KeyHandle { get; set; }
        public string AppId { get; set; }
    }
}
