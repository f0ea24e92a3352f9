/*
 * Test helpers for the auth tests. CentralServer runs the central server DLL, named in assembly
 * metadata, as a child process on a loopback port with a fresh temporary data folder. It waits
 * until the server answers, collects its standard output so tests can search it, and on dispose
 * kills the process tree and deletes the folder. MemorySecrets keeps secrets in a dictionary,
 * Browser completes a sign-in by posting the form itself, and Cuttable lets a test make every HTTP
 * call throw as if the server were unreachable.
 */
using Xunit;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using HLauncher.Core;
using HLauncher.Core.Auth;

namespace HLauncher.Tests;

/// <summary>The central stand-in, run as a child process on a free loopback port with its own data folder.</summary>
public class CentralServer : IDisposable
{
    readonly Process process;
    /// <summary>
    /// Written by output event handlers on pool threads and read through Output, so every access
    /// takes a lock on this builder.
    /// </summary>
    readonly StringBuilder output = new();

    /// <summary>
    /// Parameterless constructor used when xUnit creates the class fixture; it adds
    /// --register-limit 1000 after the standard arguments.
    /// </summary>
    public CentralServer() : this("--register-limit", "1000") { }

    internal CentralServer(params string[] settings)
    {
        Address = new Uri($"http://127.0.0.1:{FreePort()}/");
        // Data already names the temp folder here because property initializers run before this
        // constructor body; the trailing slash is trimmed from the --urls value.
        var start = StandIn(["--urls", Address.AbsoluteUri.TrimEnd('/'), "--data", Data, "--test-hooks", .. settings]);
        start.RedirectStandardError = true;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        // Standard error is read and discarded so a full pipe cannot stall the child.
        process.ErrorDataReceived += (_, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls GET /me until any HTTP response arrives, whatever its status. .Result wraps
        // failures in AggregateException; the filter retries up to 200 times at 100 ms (about 20
        // s) while the process lives, after which the exception escapes and fixture construction
        // fails.
        for (int i = 0; ; i++)
            try { http.GetAsync(new Uri(Address, "me")).Result.Dispose(); break; }
            catch (AggregateException) when (i < 200 && !process.HasExited) { Thread.Sleep(100); }
    }

    /// <summary>
    /// First throws if the test assembly carries no CentralDll metadata entry.
    /// </summary>
    static readonly string Dll = typeof(CentralServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "CentralDll").Value!;

    /// <summary>The stand-in's command line with <paramref name="args"/>, its output read by the caller.</summary>
    static ProcessStartInfo StandIn(string[] args)
    {
        // Uses the host in DOTNET_HOST_PATH when set, else "dotnet" from PATH; ArgumentList passes
        // each argument unsplit, so paths with spaces survive.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true };
        foreach (string a in (string[])[Dll, .. args])
            start.ArgumentList.Add(a);
        return start;
    }

    public Uri Address { get; }
    public string Data { get; } = Directory.CreateTempSubdirectory("central").FullName;
    public string Output { get { lock (output) return output.ToString(); } }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is released on Stop so the server
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Runs the stand-in's publish command over this server's data: the sample releases, with <paramref name="more"/>.</summary>
    public void Publish(params string[] more)
    {
        // The source path is relative to the DLL file path, so the first ".." only removes the
        // file name.
        using var publish = Process.Start(StandIn(["publish", "--data", Data, "--source", Path.Combine(Dll, "../../../../../releases"),
            "--base", new Uri(Address, "releases/").AbsoluteUri, .. more]))!;
        // Output is drained before WaitForExit so the child cannot block on a full stdout pipe.
        publish.StandardOutput.ReadToEnd();
        publish.WaitForExit();
        Assert.Equal(0, publish.ExitCode);
    }

    public void Dispose()
    {
        // Kills the whole process tree and waits for exit before deleting the folder the server
        // writes to.
        process.Kill(true);
        process.WaitForExit();
        Directory.Delete(Data, true);
    }
}

sealed class MemorySecrets : ISecretStore
{
    public readonly Dictionary<string, string> Values = [];
    public string? Read(string name) => Values.GetValueOrDefault(name);
    /// <summary>
    /// Writing null removes the entry, so a later Read returns null and tests can check Values for
    /// absent keys.
    /// </summary>
    public void Write(string name, string? value) { if (value == null) Values.Remove(name); else Values[name] = value; }
}

/// <summary>Plays the browser: OpenUri posts the sign-in form and follows the redirect to the loopback.</summary>
sealed class Browser(string login, string password) : IPlatform
{
    /// <summary>
    /// Fire-and-forget: OpenUri returns at once. The task copies redirect and state from the opened
    /// URI's query and posts them with the credentials. "/signin" replaces the path but keeps
    /// scheme, host and port.
    /// </summary>
    public void OpenUri(string uri) => _ = Task.Run(async () =>
    {
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(uri).Query);
        using var http = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        { ["login"] = login, ["password"] = password, ["redirect"] = query["redirect"]!, ["state"] = query["state"]! });
        (await http.PostAsync(new Uri(new Uri(uri), "/signin"), form)).Dispose();
    });
    public bool UserBusy() => false;
    public bool IsProcessRunningFrom(string directory) => false;
    public void StartProcess(string path, IReadOnlyList<string> args, string? workingDirectory = null) { }
}

/// <summary>A connection that can be cut, to make calls fail as if the server were away.</summary>
sealed class Cuttable() : DelegatingHandler(new HttpClientHandler())
{
    /// <summary>
    /// Checked on every send; while true, each request throws before reaching the network.
    /// </summary>
    public bool Down;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        => Down ? throw new HttpRequestException("down") : base.SendAsync(request, ct);
}
