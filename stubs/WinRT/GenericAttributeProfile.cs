// Stands in for the Windows Runtime on machines without it: the GATT server of the simulated
// radio. Creating services and characteristics always succeeds, and advertising starts unless
// BLE_STUB_ADAPTER is "off".
using Windows.Foundation;
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

[Flags]
public enum GattCharacteristicProperties
{
    Read = 2,
    WriteWithoutResponse = 4,
    Write = 8,
    Notify = 16,
}

public enum GattProtectionLevel
{
    Plain,
    EncryptionRequired,
}

public enum GattServiceProviderAdvertisementStatus
{
    Created,
    Stopped,
    Started,
    Aborted,
}

public sealed class GattLocalCharacteristicParameters
{
    public GattCharacteristicProperties CharacteristicProperties { get; set; }
    public GattProtectionLevel ReadProtectionLevel { get; set; }
    public GattProtectionLevel WriteProtectionLevel { get; set; }
    public string? UserDescription { get; set; }
    public Buffer? StaticValue { get; set; }
}

public sealed class GattLocalDescriptorParameters
{
    public GattProtectionLevel ReadProtectionLevel { get; set; }
    public GattProtectionLevel WriteProtectionLevel { get; set; }
    public Buffer? StaticValue { get; set; }
}

public sealed class GattServiceProviderAdvertisingParameters
{
    public bool IsConnectable { get; set; }
    public bool IsDiscoverable { get; set; }
}

public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs;

public sealed class GattClientNotificationResult;

public sealed class GattReadRequest
{
    internal Buffer? Value { get; private set; }

    public void RespondWithValue(Buffer value) => Value = value;
}

public sealed class GattWriteRequest
{
    internal bool Acknowledged { get; private set; }

    public void Respond() => Acknowledged = true;
}

/// <summary>
/// Reads and writes hand out their request and deferral the same way, so one class carries both.
/// </summary>
public sealed class GattRequestedEventArgs<TRequest> where TRequest : new()
{
    internal Deferral? Deferral { get; private set; }
    internal TRequest Request { get; } = new();

    public Deferral GetDeferral() => Deferral = new();

    public Task<TRequest> GetRequestAsync() => Task.FromResult(Request);
}

/// <summary>
/// The simulated central is the only client that subscribes, and it receives every notification.
/// </summary>
public sealed class GattSubscribedClient;

public sealed class GattLocalCharacteristic(GattLocalCharacteristicParameters parameters)
{
    internal GattLocalCharacteristicParameters Parameters => parameters;
    internal List<GattLocalDescriptorParameters> Descriptors { get; } = [];

    // Replaced rather than changed, so the status loop on another thread always reads a whole list.
    public IReadOnlyList<GattSubscribedClient> SubscribedClients { get; private set; } = [];

    public event TypedEventHandler<GattLocalCharacteristic, GattRequestedEventArgs<GattReadRequest>>? ReadRequested;
    public event TypedEventHandler<GattLocalCharacteristic, GattRequestedEventArgs<GattWriteRequest>>? WriteRequested;
    public event TypedEventHandler<GattLocalCharacteristic, object?>? SubscribedClientsChanged;

    public Task CreateDescriptorAsync(Guid uuid, GattLocalDescriptorParameters descriptor)
    {
        Descriptors.Add(descriptor);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<GattClientNotificationResult>> NotifyValueAsync(Buffer value)
    {
        IReadOnlyList<GattClientNotificationResult> results = SubscribedClients
            .Select(_ =>
            {
                SimulatedCentral.Print($"notification {parameters.UserDescription}", value.Bytes);
                return new GattClientNotificationResult();
            })
            .ToArray();
        return Task.FromResult(results);
    }

    /// <summary>
    /// A static value is answered by the radio itself; any other read goes to the handler, and the
    /// value is taken once the handler's deferral is released.
    /// </summary>
    internal byte[]? Read() => parameters.StaticValue?.Bytes ?? Raise(ReadRequested).Value?.Bytes;

    internal bool Write() => Raise(WriteRequested).Acknowledged;

    internal void Subscribe()
    {
        SubscribedClients = [.. SubscribedClients, new GattSubscribedClient()];
        SubscribedClientsChanged?.Invoke(this, null);
    }

    TRequest Raise<TRequest>(TypedEventHandler<GattLocalCharacteristic, GattRequestedEventArgs<TRequest>>? handler)
        where TRequest : new()
    {
        var args = new GattRequestedEventArgs<TRequest>();
        handler?.Invoke(this, args);
        args.Deferral?.Completed.Wait();
        return args.Request;
    }
}

public sealed class GattLocalCharacteristicResult(GattLocalCharacteristic characteristic)
{
    public BluetoothError Error => BluetoothError.Success;
    public GattLocalCharacteristic Characteristic => characteristic;
}

public sealed class GattLocalService
{
    internal List<GattLocalCharacteristic> Characteristics { get; } = [];

    public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid uuid, GattLocalCharacteristicParameters parameters)
    {
        var characteristic = new GattLocalCharacteristic(parameters);
        Characteristics.Add(characteristic);
        return Task.FromResult(new GattLocalCharacteristicResult(characteristic));
    }
}

public sealed class GattServiceProviderResult(GattServiceProvider provider)
{
    public BluetoothError Error => BluetoothError.Success;
    public GattServiceProvider ServiceProvider => provider;
}

public sealed class GattServiceProvider
{
    public GattLocalService Service { get; } = new();
    public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; }

    public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

    public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid) =>
        Task.FromResult(new GattServiceProviderResult(new GattServiceProvider()));

    /// <summary>
    /// With BLE_STUB_CENTRAL set to 1 a central connects as soon as advertising has started, and
    /// before this returns, so the program sees its reads and subscriptions before "ready".
    /// </summary>
    public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
    {
        var off = Environment.GetEnvironmentVariable("BLE_STUB_ADAPTER") == "off";
        SetStatus(off ? GattServiceProviderAdvertisementStatus.Aborted : GattServiceProviderAdvertisementStatus.Started);
        if (!off && Environment.GetEnvironmentVariable("BLE_STUB_CENTRAL") == "1") SimulatedCentral.Connect(Service);
    }

    public void StopAdvertising() => SetStatus(GattServiceProviderAdvertisementStatus.Stopped);

    void SetStatus(GattServiceProviderAdvertisementStatus status)
    {
        AdvertisementStatus = status;
        AdvertisementStatusChanged?.Invoke(this, new());
    }
}
