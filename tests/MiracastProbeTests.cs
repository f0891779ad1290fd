/*
 * Runs miracast-probe once for each listening status, with the stub receiver's settings in the
 * environment. Each run must print exactly one JSON line and then exit with code 0.
 */
using Xunit;

public class MiracastProbeTests
{
    /// <summary>
    /// Enum.Parse accepts a numeric string, so "42" becomes an undefined status, while "Bogus"
    /// makes GetStatus throw; in that case the probe is expected to print Unknown with zeroed
    /// fields and the exception's message.
    /// </summary>
    [Theory]
    [InlineData("Connected", """{"available":true,"listeningStatus":"Connected","maxSimultaneousConnections":2,"connectionTakeoverSupported":true,"detail":"A Miracast transmitter is already connected."}""")]
    [InlineData("DisabledByPolicy", """{"available":false,"listeningStatus":"DisabledByPolicy","maxSimultaneousConnections":2,"connectionTakeoverSupported":true,"detail":"Miracast receiver is disabled by administrative policy."}""")]
    [InlineData("42", """{"available":true,"listeningStatus":"42","maxSimultaneousConnections":2,"connectionTakeoverSupported":true,"detail":"Unrecognised listening status: 42"}""")]
    [InlineData("Bogus", """{"available":false,"listeningStatus":"Unknown","maxSimultaneousConnections":0,"connectionTakeoverSupported":false,"detail":"Requested value \u0027Bogus\u0027 was not found."}""")]
    public void PrintsExactlyOneLineForTheReceiverStatus(string status, string expected)
    {
        using var probe = new ProbeProcess(
            "miracast-probe",
            ("MIRACAST_STUB_STATUS", status),
            ("MIRACAST_STUB_MAX_CONNECTIONS", "2"),
            ("MIRACAST_STUB_TAKEOVER", "true"));

        Assert.Equal(expected, probe.NextLine());
        Assert.Null(probe.NextLine());
        Assert.Equal(0, probe.ExitCode());
    }
}
