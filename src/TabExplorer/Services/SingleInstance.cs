/*
 * Lets one app process run per session and lets later launches hand it a path. The first process
 * takes a named mutex with TryTakeLock and calls Listen, which serves a named pipe one connection
 * at a time. A process that fails TryTakeLock can call SendToExisting to write one line to that
 * pipe. Release stops the listener and gives the mutex back.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace TabExplorer.Services;

public static class SingleInstance
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so separate sessions each
    /// get their own first instance.
    /// </summary>
    private const string MutexName = "Local\\TabExplorer.SingleInstance";
    private const string PipeName = "TabExplorer.OpenFolder";

    private static Mutex? _mutex;
    private static CancellationTokenSource? _listenCts;

    public static bool TryTakeLock()
    {
        // When createdNew is false, the mutex already exists and was not acquired, so it is
        // disposed and false is returned.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (createdNew)
            return true;

        _mutex.Dispose();
        _mutex = null;
        return false;
    }

    public static bool SendToExisting(string? path)
    {
        // Makes up to four tries, each waiting at most 500 ms to connect plus 150 ms after a
        // failure, which is about 2.6 seconds at worst.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                client.Connect(500);
                using var writer = new StreamWriter(client) { AutoFlush = true };
                // A null path is sent as an empty line, which Listen turns back into null.
                writer.WriteLine(path ?? "");
                return true;
            }
            catch
            {
                Thread.Sleep(150);
            }
        }

        return false;
    }

    /// <summary>
    /// onPath runs on a thread-pool thread once per received line, so a caller touching UI must
    /// marshal. It is called synchronously, so a slow handler delays the next connection.
    /// </summary>
    public static void Listen(Action<string?> onPath)
    {
        _listenCts = new CancellationTokenSource();
        var token = _listenCts.Token;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var failed = false;
                try
                {
                    // One server instance is created per connection and disposed after one line,
                    // so a client that arrives between instances fails to connect and retries.
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                    onPath(string.IsNullOrWhiteSpace(line) ? null : line);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    failed = true;
                }

                // After any other error, waits 200 ms before creating the next server, so a
                // repeating failure does not spin.
                if (failed && !token.IsCancellationRequested)
                    await Task.Delay(200, token).ConfigureAwait(false);
            }
        }, token);
    }

    /// <summary>
    /// Can run more than once, since each field is null-checked and then cleared. ReleaseMutex
    /// throws when the calling thread does not own the mutex; that is ignored so disposal still
    /// happens.
    /// </summary>
    public static void Release()
    {
        try
        {
            _listenCts?.Cancel();
        }
        catch
        {
        }

        _listenCts?.Dispose();
        _listenCts = null;

        try
        {
            _mutex?.ReleaseMutex();
        }
        catch
        {
        }

        _mutex?.Dispose();
        _mutex = null;
    }
}
