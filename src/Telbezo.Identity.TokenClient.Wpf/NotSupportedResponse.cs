namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// Answer of a not-supported notice, acknowledged.
/// </summary>
public class NotSupportedResponse
{
}
