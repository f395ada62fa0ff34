using System.Windows.Input;

namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// The one-time code box; submitting answers with the code typed.
/// </summary>
public class OtpAsSecondFactor : SecondFactorBase
{
    private string _otp = string.Empty;

    public OtpAsSecondFactor()
    {
        SubmitCommand = new Command(() => Answer(true, new OtpResponse { Otp = Otp }));
    }

    public string Otp
    {
        get => _otp;
        set { _otp = value; OnPropertyChanged(); }
    }

    public ICommand SubmitCommand { get; }
}
