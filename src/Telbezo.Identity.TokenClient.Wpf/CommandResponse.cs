namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// Answer of the label of the clicked button.
/// </summary>
public class CommandResponse
{
    public string Label { get; set; } = string.Empty;
}
