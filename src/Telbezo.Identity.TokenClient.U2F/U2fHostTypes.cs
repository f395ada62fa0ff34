namespace Telbezo.Identity.TokenClient.U2F
{
    /// <summary>
    /// libu2f-host's return codes (u2f-host-types.h).
    /// </summary>
    public enum U2FH_RC
    {
        U2FH_OK = 0,
        U2FH_MEMORY_ERROR = -1,
        U2FH_TRANSPORT_ERROR = -2,
        U2FH_JSON_ERROR = -3,
        U2FH_BASE64_ERROR = -4,
        U2FH_NO_U2F_DEVICE = -5,
        U2FH_AUTHENTICATOR_ERROR = -6,
        U2FH_TIMEOUT_ERROR = -7,
        U2FH_SIZE_ERROR = -8,
    }

    public enum U2FH_InitFlags
    {
        NONE = 0,
    }

    public enum U2FH_CmdFlags
    {
        U2FH_REQUEST_USER_PRESENCE = 1,
    }
}
