// Stands in for the Windows Runtime on machines without it: a simulated Bluetooth radio, chosen by
// the BLE_STUB_ADAPTER environment variable.
namespace Windows.Devices.Bluetooth;

public enum BluetoothError
{
    Success,
}

public sealed class BluetoothAdapter
{
    public ulong BluetoothAddress { get; private init; }
    public bool IsLowEnergySupported { get; private init; }
    public bool IsPeripheralRoleSupported { get; private init; }
    public bool IsCentralRoleSupported { get; private init; }

    /// <summary>
    /// Unset, the radio has every role; "none" means no radio at all, and "central-only" one that
    /// cannot be a peripheral. A radio that is "off" is found, but its advertising aborts.
    /// </summary>
    public static Task<BluetoothAdapter?> GetDefaultAsync()
    {
        var setting = Environment.GetEnvironmentVariable("BLE_STUB_ADAPTER");
        return Task.FromResult(setting == "none" ? null : new BluetoothAdapter
        {
            BluetoothAddress = 0x00C0FFEE0000,
            IsLowEnergySupported = true,
            IsPeripheralRoleSupported = setting != "central-only",
            IsCentralRoleSupported = true,
        });
    }
}
