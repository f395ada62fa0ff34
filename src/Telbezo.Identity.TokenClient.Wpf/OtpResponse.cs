namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// Answer of the code typed in the OTP entry.
/// </summary>
public class OtpResponse
{
    public string Otp { get; set; } = string.Empty;
}
