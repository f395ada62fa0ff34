using Telbezo.Identity.TokenClient.U2F;

namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// Waits off the UI thread for the U2F key to sign one key handle; U2FH_OK answers the
/// U2fResponse, any other code or the timeout (false, null).
/// </summary>
public class U2fAsSecondFactor(AuthenticationChallenge challenge, int timeout) : SecondFactorBase
{
    public string KeyHandle => challenge.KeyHandle;

    public override async Task<(bool, object?)> WaitForUser()
    {
        var signing = Task.Run(() => new U2fAuthenticate().Authenticate(challenge));
        if (await Task.WhenAny(signing, base.WaitForUser(), Task.Delay(timeout)) == signing)
        {
            var (rc, response) = signing.Result;
            return await Answer(rc == U2FH_RC.U2FH_OK, rc == U2FH_RC.U2FH_OK ? response : null);
        }
        return await Answer(false, null);
    }
}
