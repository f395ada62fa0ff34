namespace Telbezo.Identity.TokenClient.U2F
{
    public class RegistrationChallenge
    {
        public string Challenge { get; set; }
        public string Version { get; set; }
        public string AppId { get; set; }
    }
}
