using System.Text.Json;
using Xunit;

public class BleHidProbeTests
{
    /// <summary>
    /// Two tests use this report; the stderr checks in the report test expect the central to print
    /// its bytes as 00 00 04 00 00 00 00 00.
    /// </summary>
    const string KeyboardReport = """{"type":"keyboard","report":"AAAEAAAAAAA="}""";

    /// <summary>
    /// GetProperty throws when the event lacks the property, so a missing field fails the test
    /// instead of reading as null; a JSON null gives null.
    /// </summary>
    static string? Text(JsonElement element, string property) => element.GetProperty(property).GetString();

    [Fact]
    public void CommandLoopSkipsBlankLinesReportsBadCommandsAndEndsWithItsInput()
    {
        using var probe = new ProbeProcess("ble-hid-probe");
        Assert.Equal("ble-hid-probe", Text(probe.NextOf("hello"), "message"));

        // The two blank lines yield no event, since the first error read belongs to "not json".
        // "{}" has no type and is reported as "(none)", while a numeric type and a top-level array
        // are expected to fail as COMMAND_FAILED instead.
        probe.Send("", "  ", "not json", """{"type":"dance"}""", "{}", """{"type":1}""", "[1]");
        // Closing stdin is the only end signal here: the probe is then expected to close stdout,
        // which NextLine returns as null, and to exit with code 0.
        probe.EndInput();

        foreach (var (code, message) in new[] { ("INVALID_JSON", "not json"), ("UNKNOWN_COMMAND", "dance"), ("UNKNOWN_COMMAND", "(none)") })
        {
            var error = probe.Next();
            Assert.Equal((code, message), (Text(error, "code"), Text(error, "message")));
        }
        Assert.Equal("COMMAND_FAILED", Text(probe.Next(), "code"));
        Assert.Equal("COMMAND_FAILED", Text(probe.Next(), "code"));
        Assert.Null(probe.NextLine());
        Assert.Equal(0, probe.ExitCode());
    }

    [Fact]
    public void ScanReportsEachAdvertiserHeardThenScanDone()
    {
        // The stub parses this setting with web defaults, so the lowercase keys match its record,
        // and it reads the address as hex into a ulong; the probe is expected to print it back as
        // the same twelve lowercase digits.
        using var probe = new ProbeProcess(
            "ble-hid-probe",
            ("BLE_STUB_NEARBY", """[{"address":"c0ffee000001","name":"Remote","services":["00001812-0000-1000-8000-00805f9b34fb"],"rssi":-52}]"""));
        probe.Send("""{"type":"scan"}""");

        var advert = probe.NextOf("advert");
        Assert.Equal("c0ffee000001", Text(advert, "address"));
        Assert.Equal("Remote", Text(advert, "name"));
        Assert.Equal("00001812-0000-1000-8000-00805f9b34fb", advert.GetProperty("services")[0].GetString());
        Assert.Equal(-52, advert.GetProperty("rssi").GetInt32());
        // The stub raises one Received event for each listed advertiser, so with a single entry
        // scan-done must come straight after the only advert.
        Assert.Equal("scan-done", Text(probe.Next(), "type"));
    }

    [Fact]
    public void StartBuildsTheHidAndBatteryServicesAdvertisesAndReportsStatus()
    {
        using var probe = new ProbeProcess("ble-hid-probe");
        probe.Send("""{"type":"start"}""");

        // BLE_STUB_ADAPTER is unset, so the stub radio reports the peripheral role.
        Assert.True(probe.NextOf("adapter").GetProperty("peripheral").GetBoolean());
        Assert.Equal("HID 0x1812", Text(probe.NextOf("service"), "name"));
        var characteristics = new List<string?>();
        var next = probe.Next();
        // The characteristic events must come one after another in creation order; the loop leaves
        // the first other event in next, and the advertising check then uses it.
        for (; Text(next, "type") == "characteristic"; next = probe.Next())
        {
            Assert.True(next.GetProperty("ok").GetBoolean());
            characteristics.Add(Text(next, "name"));
        }
        Assert.Equal(
            ["HID Information", "Report Map", "PnP ID", "Keyboard input", "Keyboard output", "Mouse input", "Consumer input", "Battery Level"],
            characteristics);
        // The stub raises AdvertisementStatusChanged inside StartAdvertising, so the advertising
        // event comes before ready.
        Assert.Equal(("advertising", "Started"), (Text(next, "type"), Text(next, "status")));
        Assert.Equal("Started", Text(probe.Next(), "status"));
        Assert.Equal("ready", Text(probe.Next(), "type"));
        // The periodic status comes without any command.
        Assert.Equal("Started", Text(probe.NextOf("status"), "advertisement"));
    }

    [Theory]
    [InlineData("none", "NO_ADAPTER")]
    [InlineData("central-only", "NO_PERIPHERAL")]
    [InlineData("off", "ADVERTISE_ABORTED")]
    public void StartReportsARadioThatCannotServe(string adapter, string code)
    {
        // "none" makes GetDefaultAsync return null, "central-only" clears
        // IsPeripheralRoleSupported, and "off" finds a radio but sets the advertisement status to
        // Aborted.
        using var probe = new ProbeProcess("ble-hid-probe", ("BLE_STUB_ADAPTER", adapter));
        probe.Send("""{"type":"start"}""", """{"type":"shutdown"}""");

        Assert.Equal(code, Text(probe.NextOf("error"), "code"));
        // A failed start emits nothing more: what follows comes from shutdown, which first stops
        // advertising where it had begun.
        var next = probe.Next();
        if (Text(next, "type") == "advertising") next = probe.Next();
        Assert.Equal("stopped", Text(next, "type"));
    }

    [Fact]
    public void GattServerAnswersAConnectingHost()
    {
        // With the central on, the stub's Connect runs inside StartAdvertising and walks the
        // characteristics in creation order, so the host's reads, subscription and write all show
        // up as events while this loop runs.
        using var probe = new ProbeProcess("ble-hid-probe", ("BLE_STUB_CENTRAL", "1"));
        probe.Send("""{"type":"start"}""", """{"type":"shutdown"}""");
        probe.NextOf("advertising");

        var reads = new List<string?>();
        var next = probe.Next();
        for (; Text(next, "type") != "advertise-final"; next = probe.Next())
        {
            if (Text(next, "type") == "read") reads.Add(Text(next, "name"));
            if (Text(next, "type") == "write") Assert.Equal("Keyboard output", Text(next, "name"));
            if (Text(next, "type") == "subscribers") Assert.Equal(1, next.GetProperty("keyboard").GetInt32());
        }
        Assert.Equal(["HID Information", "Report Map", "PnP ID", "Keyboard input", "Mouse input", "Consumer input"], reads);
        probe.NextOf("bye");
        Assert.Equal(0, probe.ExitCode());
        // ExitCode has already waited for stderr to drain, so ErrorOutput is complete. The central
        // prints each characteristic's user description, hence "Keyboard output report" where the
        // events say "Keyboard output". Contains also lets the Report Map line run on past the
        // bytes given.
        Assert.Contains("central: read Report Map: 05 01 09 06 A1 01", probe.ErrorOutput);
        Assert.Contains("central: read Keyboard input descriptor: 01 01", probe.ErrorOutput);
        // The stub reports acknowledged only if the probe's write handler called Respond before it
        // released any deferral it took.
        Assert.Contains("central: write Keyboard output report: acknowledged", probe.ErrorOutput);
    }

    [Fact]
    public void ReportsAreStoredAndNotifiedToSubscribersOnlyOnceStarted()
    {
        using var probe = new ProbeProcess("ble-hid-probe", ("BLE_STUB_CENTRAL", "1"));
        probe.Send("""{"type":"keyboard","report":"AAAFAAAAAAA="}""");
        // A report sent before start is refused even with the central setting on, because no
        // central connects until advertising starts.
        Assert.Equal("NOT_STARTED", Text(probe.NextOf("error"), "code"));
        probe.Send("""{"type":"start"}""");
        probe.NextOf("ready");

        probe.Send(KeyboardReport, """{"type":"mouse","report":"AQoA9v8A"}""", """{"type":"consumer","report":"6QA="}""");
        for (var i = 0; i < 3; i++)
        {
            var sent = probe.NextOf("sent");
            // The stub returns one notification result per subscribed client, so one subscriber
            // gives one result.
            Assert.Equal((1, true), (sent.GetProperty("subscribers").GetInt32(), sent.GetProperty("delivered").GetBoolean()));
        }
        // A mouse command with no report and a consumer report that is not base64 are each
        // expected to fail as COMMAND_FAILED.
        probe.Send("""{"type":"mouse"}""", """{"type":"consumer","report":"not base64"}""", """{"type":"status"}""");
        Assert.Equal("COMMAND_FAILED", Text(probe.NextOf("error"), "code"));
        Assert.Equal("COMMAND_FAILED", Text(probe.NextOf("error"), "code"));
        Assert.Equal(1, probe.NextOf("status").GetProperty("keyboardSubscribers").GetInt32());

        // Starting again lets the host connect again and read what the last good reports stored.
        probe.Send("""{"type":"stop"}""", """{"type":"start"}""", """{"type":"shutdown"}""");
        probe.NextOf("bye");
        Assert.Equal(0, probe.ExitCode());
        // The reads after the restart show the last good report of each kind: the failed mouse and
        // consumer commands did not replace what the earlier ones stored.
        Assert.Contains("central: notification Keyboard input: 00 00 04 00 00 00 00 00", probe.ErrorOutput);
        Assert.Contains("central: notification Consumer input: E9 00", probe.ErrorOutput);
        Assert.Contains("central: read Keyboard input: 00 00 04 00 00 00 00 00", probe.ErrorOutput);
        Assert.Contains("central: read Mouse input: 01 0A 00 F6 FF 00", probe.ErrorOutput);
        Assert.Contains("central: read Consumer input: E9 00", probe.ErrorOutput);
    }

    [Fact]
    public void StopEndsThePeripheralAndShutdownEndsTheProcess()
    {
        using var probe = new ProbeProcess("ble-hid-probe");
        probe.Send("""{"type":"start"}""", """{"type":"stop"}""");

        probe.NextOf("ready");
        Assert.Equal("Stopped", Text(probe.NextOf("advertising"), "status"));
        Assert.Equal("stopped", Text(probe.Next(), "type"));
        // Past the two seconds of the status loop, which stop ends, so the next event answers the
        // next command.
        Thread.Sleep(2500);
        probe.Send(KeyboardReport, """{"type":"status"}""", """{"type":"shutdown"}""");
        // Next is used here and not NextOf, so any event left over from the status loop would make
        // this check fail.
        Assert.Equal("NOT_STARTED", Text(probe.Next(), "code"));
        // After stop, the status command is expected to report the advertisement as "created".
        Assert.Equal("created", Text(probe.NextOf("status"), "advertisement"));
        // Shutdown is expected to emit stopped again even though the peripheral had already
        // stopped, and then bye.
        Assert.Equal("stopped", Text(probe.NextOf("stopped"), "type"));
        Assert.Equal("bye", Text(probe.Next(), "type"));
        Assert.Equal(0, probe.ExitCode());
    }
}
