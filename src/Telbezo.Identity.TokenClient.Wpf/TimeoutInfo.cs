namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// Counts the seconds left down; its wait ends (false, null) when they run out or the token is
/// cancelled.
/// </summary>
public class TimeoutInfo(int timeout, CancellationToken ct) : SecondFactorBase
{
    private int _secondsLeft = (int)Math.Ceiling(timeout / 1000.0);

    public int SecondsLeft
    {
        get => _secondsLeft;
        private set { _secondsLeft = value; OnPropertyChanged(); }
    }

    public override async Task<(bool, object?)> WaitForUser()
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeout);
        var answered = base.WaitForUser();
        while (!ct.IsCancellationRequested && !answered.IsCompleted && (SecondsLeft = (int)Math.Ceiling((end - DateTime.UtcNow).TotalSeconds)) > 0)
        {
            await Task.WhenAny(answered, Task.Delay(Math.Min(1000, Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds)), ct));
        }
        return await Answer(false, null);
    }
}
