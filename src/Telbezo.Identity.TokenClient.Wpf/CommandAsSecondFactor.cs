using System.Windows.Input;

namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// A button; clicking it answers with its label.
/// </summary>
public class CommandAsSecondFactor : SecondFactorBase
{
    public CommandAsSecondFactor(string label)
    {
        Label = label;
        ClickCommand = new Command(() => Answer(true, new CommandResponse { Label = Label }));
    }

    public string Label { get; }

    public ICommand ClickCommand { get; }
}
