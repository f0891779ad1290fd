// Stands in for the Windows Runtime on machines without it: the host that connects to the
// advertised service when BLE_STUB_CENTRAL is 1. It prints on stderr, because stdout carries the
// program's own JSON lines.
namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

static class SimulatedCentral
{
    /// <summary>
    /// Does what a HID host does on connecting: reads every readable characteristic and each
    /// descriptor, subscribes to every input report, and writes the output report once.
    /// </summary>
    internal static void Connect(GattLocalService service)
    {
        foreach (var characteristic in service.Characteristics)
        {
            var properties = characteristic.Parameters.CharacteristicProperties;
            var name = characteristic.Parameters.UserDescription;
            if (properties.HasFlag(GattCharacteristicProperties.Read)) Print($"read {name}", characteristic.Read());
            foreach (var descriptor in characteristic.Descriptors) Print($"read {name} descriptor", descriptor.StaticValue?.Bytes);
            if (properties.HasFlag(GattCharacteristicProperties.Notify)) characteristic.Subscribe();
            if (properties.HasFlag(GattCharacteristicProperties.Write))
            {
                Console.Error.WriteLine($"central: write {name}: {(characteristic.Write() ? "acknowledged" : "not acknowledged")}");
            }
        }
    }

    internal static void Print(string what, byte[]? value) =>
        Console.Error.WriteLine($"central: {what}: {(value is null ? "no value" : BitConverter.ToString(value).Replace('-', ' '))}");
}
