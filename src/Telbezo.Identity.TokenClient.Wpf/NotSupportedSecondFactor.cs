using System.Windows.Input;

namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// A notice that a factor can't be used here; acknowledging it answers NotSupportedResponse.
/// </summary>
public class NotSupportedSecondFactor : SecondFactorBase
{
    public NotSupportedSecondFactor(string text)
    {
        Text = text;
        AcknowledgeCommand = new Command(() => Answer(true, new NotSupportedResponse()));
    }

    public string Text { get; }

    public ICommand AcknowledgeCommand { get; }
}
