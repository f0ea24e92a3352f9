using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HLauncher.App;

/// <summary>Second launch → refocus the first: a global mutex plus a per-user
/// named pipe that carries the second process's argv to the first.</summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>The pipe is only a wake-up hint;
    /// <see cref="MaxMessageBytes"/> caps what one peer can make this process
    /// buffer, and even an oversized burst must not leave the minimized
    /// process without a listener.</summary>
    private const int MaxMessageBytes = 4096;
    /// <summary>
    /// Bounds one read so a client that connects and sends nothing cannot hold the only pipe
    /// instance.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);
    /// <summary>Stop listening after this many consecutive unexpected pipe
    /// failures, so a broken pipe cannot spin a core.</summary>
    private const int MaxFailures = 5;

    private readonly Mutex _mutex;
    private readonly string _pipe;
    private readonly CancellationTokenSource _stop = new();
    private bool _disposed;

    /// <summary>True only for the process that owns the mutex; others hand off and exit.</summary>
    public static SingleInstance? TryClaim(string[] args)
    {
        // The mutex is session-local: in a fast-user-switching or remote-desktop
        // session the Local namespace names a different kernel object, so the
        // user's identity and the session's own number are both part of the name.
        var raw = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : null;
        raw ??= Environment.UserName;
        // Eight bytes of the hash give a 16 hex character id, which keeps the raw SID or user name
        // out of the kernel object name.
        var id = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw))[..8]);
        var session = Process.GetCurrentProcess().SessionId;
        var suffix = id + "." + session.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // initiallyOwned true: the first process holds the mutex until Dispose releases it on the
        // same thread.
        var mutex = new Mutex(true, @"Local\HLauncher.App." + suffix, out var fresh);
        var pipe = "HLauncher.App." + suffix;
        if (fresh) return new SingleInstance(mutex, pipe);

        // Only the owner keeps its handle; a second process closes its own before handing off.
        mutex.Dispose();
        try
        {
            using var c = new NamedPipeClientStream(".", pipe, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            c.Connect(3000);
            // At most four arguments are forwarded, which keeps a normal handoff far under
            // MaxMessageBytes.
            var json = JsonSerializer.SerializeToUtf8Bytes(args.Take(4).ToArray());
            // An oversized handoff is dropped rather than half-written, and the
            // process still exits: the point is reaching the instance already running.
            if (json.Length <= MaxMessageBytes) c.Write(json);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // Nothing is listening: exit quietly instead of crashing over a launch aid.
        }
        return null;
    }

    public void Listen(Action<string[]> onArgs)
    {
        _ = Task.Run(async () =>
        {
            var failures = 0;
            while (!_stop.IsCancellationRequested && failures < MaxFailures)
            {
                try
                {
                    // One server instance per connection; a new one is created on every pass of
                    // the loop.
                    NamedPipeServerStream server = new(_pipe, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await using (server)
                    {
                        await server.WaitForConnectionAsync(_stop.Token);
                        using var read = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                        read.CancelAfter(ReadTimeout);

                        // Read into a buffer and stop once past the cap, so an
                        // oversized message is dropped without faulting this loop.
                        using var buf = new MemoryStream();
                        var chunk = new byte[1024];
                        int n;
                        // The loop stops once the cap is passed, so at most one chunk past 4096
                        // bytes, 5120 in all, is ever buffered.
                        while ((n = await server.ReadAsync(chunk.AsMemory(), read.Token)) > 0
                               && buf.Length <= MaxMessageBytes)
                            buf.Write(chunk, 0, n);
                        var received = buf.Length;
                        // Both an empty connection and an over-cap one are dropped without
                        // counting as failures.
                        if (received is > 0 and <= MaxMessageBytes)
                        {
                            var args = JsonSerializer.Deserialize<string[]>(buf.ToArray());
                            if (args is not null) onArgs(args);
                        }
                        // Reset after any completed connection, so only back-to-back failures
                        // reach MaxFailures.
                        failures = 0;
                    }
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    // Cancellation caused by Dispose ends the loop; a timeout from the linked read
                    // token falls through to the next catch.
                    break;
                }
                catch (Exception ex) when (ex is IOException or JsonException
                    or UnauthorizedAccessException or OperationCanceledException)
                {
                    // A client that never finishes or connects once: keep listening,
                    // but back off after repeated failures so this cannot spin.
                    failures++;
                    try { await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        });
    }

    private SingleInstance(Mutex mutex, string pipe)
    {
        _mutex = mutex;
        _pipe = pipe;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        // Must run on the thread that created the mutex in TryClaim, or ReleaseMutex throws.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _stop.Dispose();
    }
}
