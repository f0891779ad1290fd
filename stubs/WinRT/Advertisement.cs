// Stands in for the Windows Runtime on machines without it: a scan that hears the advertisers
// listed in the BLE_STUB_NEARBY environment variable.
using System.Globalization;
using System.Text.Json;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Passive,
    Active,
}

public sealed class BluetoothLEAdvertisement
{
    public string LocalName { get; init; } = "";
    public IList<Guid> ServiceUuids { get; init; } = [];
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    public ulong BluetoothAddress { get; init; }
    public short RawSignalStrengthInDBm { get; init; }
    public BluetoothLEAdvertisement Advertisement { get; init; } = new();
}

public sealed class BluetoothLEAdvertisementWatcher
{
    record Nearby(string Address, string? Name, Guid[]? Services, short Rssi);

    volatile bool running;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    /// <summary>
    /// The setting is parsed here, so that one that does not parse fails Start as a failing radio
    /// would; each advertiser is then heard once, on another thread, as a radio's callbacks come.
    /// </summary>
    public void Start()
    {
        var adverts = (JsonSerializer.Deserialize<Nearby[]>(
                Environment.GetEnvironmentVariable("BLE_STUB_NEARBY") ?? "[]", JsonSerializerOptions.Web) ?? [])
            .Select(nearby => new BluetoothLEAdvertisementReceivedEventArgs
            {
                BluetoothAddress = ulong.Parse(nearby.Address, NumberStyles.HexNumber),
                RawSignalStrengthInDBm = nearby.Rssi,
                Advertisement = new() { LocalName = nearby.Name ?? "", ServiceUuids = nearby.Services ?? [] },
            })
            .ToArray();
        running = true;
        Task.Run(() =>
        {
            foreach (var advert in adverts.TakeWhile(_ => running)) Received?.Invoke(this, advert);
        });
    }

    public void Stop() => running = false;
}
