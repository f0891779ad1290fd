// Stands in for the Windows Runtime on machines without it: the event handler and deferral types
// that the Bluetooth stand-in hands to the program.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>
/// A handler that awaits takes a deferral and disposes of it once it has responded, so the radio
/// waits for the disposal before it takes the response.
/// </summary>
public sealed class Deferral : IDisposable
{
    readonly TaskCompletionSource completion = new();

    internal Task Completed => completion.Task;

    public void Dispose() => completion.TrySetResult();
}
