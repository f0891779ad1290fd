using System.Diagnostics;
using System.Text;
using System.Text.Json;

/// <summary>
/// Runs a built probe the way the bridge program does: its settings in the environment, commands
/// on stdin, one JSON line an event on stdout.
/// </summary>
sealed class ProbeProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder errorOutput = new();

    public ProbeProcess(string program, params (string Name, string Value)[] settings)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in settings) start.Environment[name] = value;
        process = Process.Start(start)!;
        // Stderr is drained as it comes, so that a program that writes much of it never blocks.
        process.ErrorDataReceived += (_, line) => { lock (errorOutput) errorOutput.AppendLine(line.Data); };
        process.BeginErrorReadLine();
    }

    public string ErrorOutput
    {
        get { lock (errorOutput) return errorOutput.ToString(); }
    }

    public void Send(params string[] lines)
    {
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public void EndInput() => process.StandardInput.Close();

    /// <summary>The next line on stdout, or null once the program has ended it.</summary>
    public string? NextLine() =>
        process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result;

    public JsonElement Next() => JsonDocument.Parse(NextLine() ?? throw new EndOfStreamException()).RootElement;

    /// <summary>Skips events of other types until one of the given type comes.</summary>
    public JsonElement NextOf(string type)
    {
        var next = Next();
        while (next.GetProperty("type").GetString() != type) next = Next();
        return next;
    }

    public int ExitCode()
    {
        // The wait without a timeout also waits until all of stderr has been read.
        if (process.WaitForExit(TimeSpan.FromSeconds(30))) process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}
