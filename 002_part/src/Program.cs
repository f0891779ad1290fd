/*
 * Runs a line-based JSON command loop over standard input and output that turns this machine's
 * Bluetooth radio into a BLE HID peripheral with keyboard, mouse and consumer-control reports.
 * Each input line is parsed as a JSON object whose "type" picks a command, and every reply or
 * event goes out as one JSON line through Emit. Emit's lock keeps lines whole while the command
 * loop, Bluetooth event handlers and the background status loop all write. "start" must succeed
 * first, because StartAsync builds the GATT services and stores the report characteristics in
 * static fields that Send and "status" read. "stop" and "shutdown" clear those fields again.
 */
using System.Text.Json;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;

sealed class Program
{
    static async Task Main(string[] args)
    {
        // The hello line is written under the same lock Emit uses, before any input is read.
        lock (emitLock)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                type = "hello",
                version = 1,
                message = "ble-hid-probe",
            }));
            Console.Out.Flush();
        }

        string? line;
        // The loop ends when input reaches end of stream, where ReadLine returns null, or when a
        // shutdown command returns from Main.
        while ((line = Console.ReadLine()) is not null)
        {
            // Blank or whitespace-only lines are skipped and get no reply.
            if (line.Trim().Length == 0) continue;

            JsonElement document;
            try
            {
                document = JsonDocument.Parse(line).RootElement;
            }
            catch
            {
                // The offending line is echoed back as the message, and the loop moves on to the
                // next line.
                Emit(new { type = "error", code = "INVALID_JSON", message = line });
                continue;
            }

            // Any exception from a command ends up in the COMMAND_FAILED reply instead of ending
            // the process. This covers a missing "report" property, invalid base64, a root that is
            // not an object, a non-string "type" and a Bluetooth failure.
            try
            {
                // A missing "type" gives null, which reaches the default case and is reported as
                // "(none)".
                var type = document.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;

                switch (type)
                {
                    case "scan":
                    {
                        // A new watcher is made for every scan. Its Received handler runs on
                        // Bluetooth callbacks, so it depends on Emit's lock to keep output lines
                        // intact.
                        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
                        watcher.Received += (_, advert) =>
                        {
                            var services = advert.Advertisement.ServiceUuids.Select(g => g.ToString()).ToArray();
                            Emit(new
                            {
                                type = "advert",
                                address = advert.BluetoothAddress.ToString("x"),
                                name = advert.Advertisement.LocalName,
                                services,
                                rssi = advert.RawSignalStrengthInDBm,
                            });
                        };
                        watcher.Start();
                        // The command loop awaits the whole eight-second window, so any later
                        // command waits until scan-done has been emitted.
                        await Task.Delay(8000);
                        watcher.Stop();
                        Emit(new { type = "scan-done" });
                        break;
                    }
                    case "start":
                        // A failed start has already emitted its own error event, so nothing more
                        // is written here.
                        if (!await StartAsync()) continue;
                        break;
                    case "stop":
                        Stop();
                        break;
                    case "keyboard":
                    {
                        // A null "report" becomes an empty string, which decodes to an empty array
                        // and is sent as a zero-length notification.
                        var report = Convert.FromBase64String(document.GetProperty("report").GetString() ?? "");
                        // The report is stored before sending, so later GATT reads return it even
                        // if Send finds no characteristic or no subscriber.
                        lastKeyboard = report;
                        await Send(keyboardInput, report);
                        break;
                    }
                    case "mouse":
                    {
                        var report = Convert.FromBase64String(document.GetProperty("report").GetString() ?? "");
                        lastMouse = report;
                        await Send(mouseInput, report);
                        break;
                    }
                    case "consumer":
                    {
                        // Consumer reports follow the keyboard and mouse pattern: store the latest
                        // bytes for reads, then notify.
                        lastConsumer = Convert.FromBase64String(document.GetProperty("report").GetString() ?? "");
                        await Send(consumerInput, lastConsumer);
                        break;
                    }
                    case "status":
                        // With no provider, the null-conditional chain falls through to "created",
                        // and both subscriber counts fall back to zero while the characteristic
                        // fields are null.
                        Emit(new
                        {
                            type = "status",
                            advertisement = provider?.AdvertisementStatus.ToString() ?? "created",
                            keyboardSubscribers = keyboardInput?.SubscribedClients.Count ?? 0,
                            mouseSubscribers = mouseInput?.SubscribedClients.Count ?? 0,
                        });
                        break;
                    case "shutdown":
                        Stop();
                        Emit(new { type = "bye" });
                        // Returning from Main ends the command loop right after the bye line, so
                        // any input after shutdown is never read.
                        return;
                    default:
                        Emit(new { type = "error", code = "UNKNOWN_COMMAND", message = type ?? "(none)" });
                        break;
                }
            }
            catch (Exception failure)
            {
                // Only the exception message is reported, and the loop continues with the next
                // line.
                Emit(new { type = "error", code = "COMMAND_FAILED", message = failure.Message });
            }
        }
    }

    /// <summary>
    /// This lock is shared by the hello output and every Emit call.
    /// </summary>
    static readonly object emitLock = new();
    /// <summary>
    /// These zero-filled arrays answer reads of the report characteristics until a command replaces
    /// them. Commands assign new arrays rather than changing these in place.
    /// </summary>
    static byte[] lastKeyboard = new byte[8];
    static byte[] lastMouse = new byte[6];
    static byte[] lastConsumer = new byte[2];

    /// <summary>
    /// This map is served unchanged as the Report Map value. The report IDs it declares must match
    /// the IDs that StartAsync passes to MakeReportCharacteristic and MakeOutputCharacteristic.
    /// </summary>
    static readonly byte[] reportMap =
    [
        // Report 1: keyboard.
        0x05, 0x01, 0x09, 0x06, 0xA1, 0x01, 0x85, 0x01,
        0x05, 0x07, 0x19, 0xE0, 0x29, 0xE7, 0x15, 0x00, 0x25, 0x01, 0x75, 0x01, 0x95, 0x08, 0x81, 0x02,
        0x95, 0x01, 0x75, 0x08, 0x81, 0x01,
        0x15, 0x00, 0x25, 0x01, 0x95, 0x05, 0x75, 0x01, 0x05, 0x08, 0x19, 0x01, 0x29, 0x05, 0x91, 0x02,
        0x95, 0x01, 0x75, 0x03, 0x91, 0x01,
        0x95, 0x06, 0x75, 0x08, 0x15, 0x00, 0x25, 0x65, 0x05, 0x07, 0x19, 0x00, 0x29, 0x65, 0x81, 0x00,
        0xC0,
        // Report 2: mouse with 16-bit signed relative X/Y.
        0x05, 0x01, 0x09, 0x02, 0xA1, 0x01, 0x85, 0x02, 0x09, 0x01, 0xA1, 0x00,
        0x05, 0x09, 0x19, 0x01, 0x29, 0x03, 0x15, 0x00, 0x25, 0x01, 0x95, 0x03, 0x75, 0x01, 0x81, 0x02,
        0x95, 0x01, 0x75, 0x05, 0x81, 0x01,
        0x05, 0x01, 0x09, 0x30, 0x09, 0x31, 0x16, 0x01, 0x80, 0x26, 0xFF, 0x7F, 0x75, 0x10, 0x95, 0x02, 0x81, 0x06,
        0x09, 0x38, 0x15, 0x81, 0x25, 0x7F, 0x75, 0x08, 0x95, 0x01, 0x81, 0x06,
        0xC0, 0xC0,
        // Report 3: consumer control, one 16-bit usage from 0x000 to 0x3FF.
        0x05, 0x0C, 0x09, 0x01, 0xA1, 0x01, 0x85, 0x03,
        0x19, 0x00, 0x2A, 0xFF, 0x03, 0x15, 0x00, 0x26, 0xFF, 0x03, 0x75, 0x10, 0x95, 0x01, 0x81, 0x00,
        0xC0
    ];

    /// <summary>
    /// Serialising and writing inside the lock keeps each JSON object on its own complete line.
    /// Flushing makes the line visible to the reading process at once.
    /// </summary>
    static void Emit(object payload)
    {
        lock (emitLock)
        {
            Console.WriteLine(JsonSerializer.Serialize(payload));
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Creates a read-only characteristic that needs an encrypted link; every read returns the
    /// fixed value array captured here. It emits a characteristic event with the outcome, and on
    /// failure it returns null, which the calls in StartAsync do not check.
    /// </summary>
    static async Task<GattLocalCharacteristic> MakeCharacteristic(
        GattLocalService service,
        string name,
        string uuid,
        byte[] value)
    {
        var parameters = new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read,
            ReadProtectionLevel = GattProtectionLevel.EncryptionRequired,
            UserDescription = name,
        };
        var result = await service.CreateCharacteristicAsync(Guid.Parse(uuid), parameters);
        Emit(new { type = "characteristic", name, ok = result.Error == BluetoothError.Success, error = result.Error.ToString() });
        if (result.Error != BluetoothError.Success) return null!;

        var characteristic = result.Characteristic;
        characteristic.ReadRequested += async (c, args) =>
        {
            // The deferral keeps the read request open across the await. Disposing it at the end
            // of the handler completes the request after the response is set.
            using var deferral = args.GetDeferral();
            var request = await args.GetRequestAsync();
            Emit(new { type = "read", name });
            request.RespondWithValue(CryptographicBuffer.CreateFromByteArray(value));
        };
        return characteristic;
    }

    /// <summary>
    /// Creates a readable, notifiable characteristic with the HID Report UUID. Several
    /// characteristics share that UUID, and a host tells them apart by the attached Report
    /// Reference descriptor holding [reportId, 0x01], where 0x01 marks an input report. The current
    /// callback runs on each read, so a read returns whatever array the matching last* field holds
    /// at that moment.
    /// </summary>
    static async Task<GattLocalCharacteristic> MakeReportCharacteristic(
        GattLocalService service,
        string name,
        byte reportId,
        Func<byte[]> current)
    {
        var parameters = new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify,
            ReadProtectionLevel = GattProtectionLevel.EncryptionRequired,
            UserDescription = name,
        };
        var result = await service.CreateCharacteristicAsync(Guid.Parse("00002A4D-0000-1000-8000-00805F9B34FB"), parameters);
        Emit(new { type = "characteristic", name, ok = result.Error == BluetoothError.Success, error = result.Error.ToString() });
        if (result.Error != BluetoothError.Success) return null!;

        var characteristic = result.Characteristic;
        var descriptor = new GattLocalDescriptorParameters
        {
            ReadProtectionLevel = GattProtectionLevel.EncryptionRequired,
            StaticValue = CryptographicBuffer.CreateFromByteArray([reportId, 0x01]),
        };
        await characteristic.CreateDescriptorAsync(Guid.Parse("00002908-0000-1000-8000-00805F9B34FB"), descriptor);
        characteristic.ReadRequested += async (c, args) =>
        {
            using var deferral = args.GetDeferral();
            var request = await args.GetRequestAsync();
            Emit(new { type = "read", name });
            request.RespondWithValue(CryptographicBuffer.CreateFromByteArray(current()));
        };
        // A subscription change on any report characteristic emits the keyboard and mouse counts
        // together. The counts are read from the static fields when the event fires, so a field
        // that is still null counts as zero.
        characteristic.SubscribedClientsChanged += (c, _) =>
            Emit(new
            {
                type = "subscribers",
                keyboard = keyboardInput?.SubscribedClients.Count ?? 0,
                mouse = mouseInput?.SubscribedClients.Count ?? 0,
            });
        return characteristic;
    }

    /// <summary>
    /// Creates the keyboard output report, marked by 0x02 in its Report Reference descriptor. A
    /// host may write it with or without response, but only over an encrypted link.
    /// </summary>
    static async Task<GattLocalCharacteristic> MakeOutputCharacteristic(GattLocalService service, byte reportId)
    {
        var parameters = new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse,
            ReadProtectionLevel = GattProtectionLevel.EncryptionRequired,
            WriteProtectionLevel = GattProtectionLevel.EncryptionRequired,
            UserDescription = "Keyboard output report",
        };
        var result = await service.CreateCharacteristicAsync(Guid.Parse("00002A4D-0000-1000-8000-00805F9B34FB"), parameters);
        Emit(new { type = "characteristic", name = "Keyboard output", ok = result.Error == BluetoothError.Success, error = result.Error.ToString() });
        if (result.Error != BluetoothError.Success) return null!;

        var characteristic = result.Characteristic;
        var descriptor = new GattLocalDescriptorParameters
        {
            ReadProtectionLevel = GattProtectionLevel.EncryptionRequired,
            WriteProtectionLevel = GattProtectionLevel.EncryptionRequired,
            StaticValue = CryptographicBuffer.CreateFromByteArray([reportId, 0x02]),
        };
        await characteristic.CreateDescriptorAsync(Guid.Parse("00002908-0000-1000-8000-00805F9B34FB"), descriptor);
        characteristic.WriteRequested += async (c, args) =>
        {
            using var deferral = args.GetDeferral();
            var request = await args.GetRequestAsync();
            Emit(new { type = "write", name = "Keyboard output" });
            // The write is acknowledged without reading its data; the only trace of it is the
            // "write" event.
            request.Respond();
        };
        return characteristic;
    }

    /// <summary>
    /// These fields are set by StartAsync and cleared by Stop. Send and the status replies treat
    /// null as "not started".
    /// </summary>
    static GattLocalCharacteristic? keyboardInput;
    static GattLocalCharacteristic? mouseInput;
    static GattServiceProvider? provider;
    static GattServiceProvider? batteryProvider;
    static GattLocalCharacteristic? consumerInput;
    /// <summary>
    /// This holds the cancellation source of the running status loop, so a new start or Stop can
    /// end it.
    /// </summary>
    static CancellationTokenSource? statusLoop;

    /// <summary>
    /// Builds the HID service, the optional battery service and advertising, then starts the status
    /// loop. It returns false after emitting an error when there is no adapter, the radio lacks LE
    /// or peripheral support, the HID service cannot be created, or advertising does not reach
    /// Started. A failed characteristic creation does not stop it.
    /// </summary>
    static async Task<bool> StartAsync()
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter is null)
        {
            Emit(new { type = "error", code = "NO_ADAPTER", message = "No Bluetooth adapter found." });
            return false;
        }
        Emit(new
        {
            type = "adapter",
            address = adapter.BluetoothAddress,
            le = adapter.IsLowEnergySupported,
            peripheral = adapter.IsPeripheralRoleSupported,
            central = adapter.IsCentralRoleSupported,
        });
        // Both LE support and the peripheral role are needed to host a GATT server and advertise.
        // Central support is reported but not required.
        if (!adapter.IsLowEnergySupported || !adapter.IsPeripheralRoleSupported)
        {
            Emit(new
            {
                type = "error",
                code = "NO_PERIPHERAL",
                message = $"LE={adapter.IsLowEnergySupported}, Peripheral={adapter.IsPeripheralRoleSupported}. This radio cannot act as a BLE HID device.",
            });
            return false;
        }

        var created = await GattServiceProvider.CreateAsync(Guid.Parse("00001812-0000-1000-8000-00805F9B34FB"));
        Emit(new { type = "service", name = "HID 0x1812", ok = created.Error == BluetoothError.Success, error = created.Error.ToString() });
        if (created.Error != BluetoothError.Success) return false;

        provider = created.ServiceProvider;
        var service = provider.Service;

        // These return values are discarded, so a failed creation shows only through its
        // characteristic event.
        await MakeCharacteristic(service, "HID Information", "00002A4A-0000-1000-8000-00805F9B34FB", [0x11, 0x01, 0x00, 0x03]);
        await MakeCharacteristic(service, "Report Map", "00002A4B-0000-1000-8000-00805F9B34FB", reportMap);
        await MakeCharacteristic(service, "PnP ID", "00002A50-0000-1000-8000-00805F9B34FB", [0x02, 0x5E, 0x04, 0x00, 0x01, 0x00, 0x00]);

        var control = new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.WriteWithoutResponse,
            WriteProtectionLevel = GattProtectionLevel.EncryptionRequired,
            UserDescription = "HID Control Point",
        };
        // The control point and the protocol-mode characteristic are created directly, without
        // handlers or a characteristic event. Their results are not checked.
        await service.CreateCharacteristicAsync(Guid.Parse("00002A4C-0000-1000-8000-00805F9B34FB"), control);

        var protocol = new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.WriteWithoutResponse,
            ReadProtectionLevel = GattProtectionLevel.EncryptionRequired,
            WriteProtectionLevel = GattProtectionLevel.EncryptionRequired,
            UserDescription = "Protocol Mode",
            StaticValue = CryptographicBuffer.CreateFromByteArray([0x01]),
        };
        await service.CreateCharacteristicAsync(Guid.Parse("00002A4E-0000-1000-8000-00805F9B34FB"), protocol);

        // The lambdas read the static fields at call time rather than capturing the current
        // arrays, so reads follow later commands.
        keyboardInput = await MakeReportCharacteristic(service, "Keyboard input", 1, () => lastKeyboard);
        await MakeOutputCharacteristic(service, 1);
        mouseInput = await MakeReportCharacteristic(service, "Mouse input", 2, () => lastMouse);
        // Consumer control input report (Report ID 3).
        consumerInput = await MakeReportCharacteristic(service, "Consumer input", 3, () => lastConsumer);

        // GATT Battery Service (0x180F).
        var batteryResult = await GattServiceProvider.CreateAsync(Guid.Parse("0000180F-0000-1000-8000-00805F9B34FB"));
        // If the battery service cannot be created it is skipped without an event, and HID startup
        // carries on.
        if (batteryResult.Error == BluetoothError.Success)
        {
            batteryProvider = batteryResult.ServiceProvider;
            await MakeCharacteristic(
                batteryProvider.Service,
                "Battery Level",
                "00002A19-0000-1000-8000-00805F9B34FB",
                [100]);
        }

        provider.AdvertisementStatusChanged += (sender, _) =>
            Emit(new { type = "advertising", status = sender.AdvertisementStatus.ToString() });

        var parameters = new GattServiceProviderAdvertisingParameters
        {
            IsConnectable = true,
            IsDiscoverable = true,
        };
        // Only the HID provider starts advertising here.
        provider.StartAdvertising(parameters);

        // Wait up to ten seconds for the Started state before announcing
        // readiness.
        for (var i = 0; i < 100 && provider.AdvertisementStatus != GattServiceProviderAdvertisementStatus.Started; i++)
        {
            await Task.Delay(100);
        }
        // The loop above polls up to 100 times at 100 ms, about ten seconds in all. If the status
        // turns Started on the third poll, this point is reached after roughly 300 ms.
        var settled = provider.AdvertisementStatus;
        Emit(new { type = "advertise-final", status = settled.ToString() });
        if (settled != GattServiceProviderAdvertisementStatus.Started)
        {
            Emit(new { type = "error", code = "ADVERTISE_ABORTED", message = $"Advertising settled on {settled}." });
            return false;
        }

        Emit(new { type = "ready", device = Environment.MachineName });

        // Periodic diagnostic so logs show whether a host ever subscribed. A later start or Stop
        // cancels this loop, so only one runs and none reports after stopping.
        statusLoop?.Cancel();
        // The token is captured once, so this loop reacts only to its own source and not to one
        // created by a later start.
        var running = (statusLoop = new CancellationTokenSource()).Token;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // On cancellation, Delay throws outside the try, which ends the task. The
                // discarded task's exception is never observed.
                await Task.Delay(2000, running);
                try
                {
                    // The try only guards Emit and the property reads, so a failure there skips
                    // one report and the loop keeps running.
                    Emit(new
                    {
                        type = "status",
                        advertisement = provider?.AdvertisementStatus.ToString() ?? "created",
                        keyboardSubscribers = keyboardInput?.SubscribedClients.Count ?? 0,
                        mouseSubscribers = mouseInput?.SubscribedClients.Count ?? 0,
                    });
                }
                catch
                {
                }
            }
        });
        return true;
    }

    /// <summary>
    /// Cancels the status loop, stops HID advertising and clears all service and characteristic
    /// references. It emits "stopped" even if nothing was started.
    /// </summary>
    static void Stop()
    {
        statusLoop?.Cancel();
        if (provider is not null)
        {
            provider.StopAdvertising();
            provider = null;
        }
        // The battery provider is only dropped, since advertising was started only on the HID
        // provider.
        batteryProvider = null;
        keyboardInput = null;
        mouseInput = null;
        consumerInput = null;
        Emit(new { type = "stopped" });
    }

    /// <summary>
    /// A null characteristic means StartAsync never ran, failed before this characteristic was
    /// made, or Stop has cleared it. In that case NOT_STARTED is emitted and nothing is sent.
    /// </summary>
    static async Task Send(GattLocalCharacteristic? characteristic, byte[] report)
    {
        if (characteristic is null)
        {
            Emit(new { type = "error", code = "NOT_STARTED", message = "Start the peripheral first." });
            return;
        }
        var buffer = CryptographicBuffer.CreateFromByteArray(report);
        // NotifyValueAsync returns one result per subscribed client.
        var results = await characteristic.NotifyValueAsync(buffer);
        // "delivered" is true whenever at least one result came back; the status inside each
        // result is not examined.
        Emit(new { type = "sent", subscribers = results.Count, delivered = results.Count > 0 });
    }
}
