/*
 * Queries the Windows Miracast receiver status once and prints one compact JSON object with its
 * availability, listening state, connection limit and takeover support. Defaults are set first and
 * replaced field by field, so a failure still prints every key, with the exception message as
 * detail.
 */
using System.Text.Json;

// Wi-Fi Direct Miracast receiver capability probe.
// Emits a single JSON line describing whether the host's receiver is ready.

static void Probe(string[] args)
{
    var result = new Dictionary<string, object?>
    {
        ["available"] = false,
        ["listeningStatus"] = "Unknown",
        ["maxSimultaneousConnections"] = 0,
        ["connectionTakeoverSupported"] = false,
        ["detail"] = "Probe failed before querying the Miracast receiver.",
    };

    try
    {
        var receiver = new Windows.Media.Miracast.MiracastReceiver();
        var status = receiver.GetStatus();

        var listening = status.ListeningStatus;
        // Only DisabledByPolicy gives false; TemporarilyDisabled, NotListening and all other
        // states report true.
        result["available"] =
            listening != Windows.Media.Miracast.MiracastReceiverListeningStatus.DisabledByPolicy;
        result["listeningStatus"] = listening.ToString();
        result["maxSimultaneousConnections"] = status.MaxSimultaneousConnections;
        result["connectionTakeoverSupported"] = status.IsConnectionTakeoverSupported;
        result["detail"] = listening switch
        {
            Windows.Media.Miracast.MiracastReceiverListeningStatus.DisabledByPolicy
                => "Miracast receiver is disabled by administrative policy.",
            Windows.Media.Miracast.MiracastReceiverListeningStatus.TemporarilyDisabled
                => "Miracast receiver is temporarily disabled by other network activity.",
            Windows.Media.Miracast.MiracastReceiverListeningStatus.NotListening
                => "Miracast receiver API is available (not listening until the bridge starts it).",
            Windows.Media.Miracast.MiracastReceiverListeningStatus.Listening
                => "Miracast receiver is listening for connections.",
            Windows.Media.Miracast.MiracastReceiverListeningStatus.ConnectionPending
                => "A Miracast transmitter is waiting to connect.",
            Windows.Media.Miracast.MiracastReceiverListeningStatus.Connected
                => "A Miracast transmitter is already connected.",
            _ => $"Unrecognised listening status: {listening}",
        };
    }
    catch (Exception ex)
    {
        // Fields assigned before the throw keep their new values and only detail is replaced, so
        // the output can mix real status with the error.
        result["detail"] = ex.Message;
    }

    // Default serializer options add no indentation, so the object stays on one line.
    Console.WriteLine(JsonSerializer.Serialize(result));
}

// Top-level statements supply args; Probe does not read them.
Probe(args);
