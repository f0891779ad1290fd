// Stands in for the Windows Runtime on machines without it: a simulated Miracast receiver whose
// status comes from the MIRACAST_STUB_ environment variables.
namespace Windows.Media.Miracast;

public enum MiracastReceiverListeningStatus
{
    NotListening,
    Listening,
    ConnectionPending,
    Connected,
    DisabledByPolicy,
    TemporarilyDisabled,
}

public sealed class MiracastReceiverStatus
{
    public MiracastReceiverListeningStatus ListeningStatus { get; init; }
    public int MaxSimultaneousConnections { get; init; }
    public bool IsConnectionTakeoverSupported { get; init; }
}

public sealed class MiracastReceiver
{
    /// <summary>
    /// The settings are read on every call, as a real receiver reports its state at the time of
    /// the call; a setting that does not parse throws here, as a failing receiver would.
    /// </summary>
    public MiracastReceiverStatus GetStatus() => new()
    {
        ListeningStatus = Enum.Parse<MiracastReceiverListeningStatus>(
            Environment.GetEnvironmentVariable("MIRACAST_STUB_STATUS") ?? "NotListening"),
        MaxSimultaneousConnections = int.Parse(Environment.GetEnvironmentVariable("MIRACAST_STUB_MAX_CONNECTIONS") ?? "1"),
        IsConnectionTakeoverSupported = bool.Parse(Environment.GetEnvironmentVariable("MIRACAST_STUB_TAKEOVER") ?? "false"),
    };
}
