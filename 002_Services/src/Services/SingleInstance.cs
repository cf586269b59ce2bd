/*
 * Keeps one running copy per Windows session and passes messages to it from later copies. The
 * shared name joins a fixed prefix with the session id, so both the mutex and the pipe are scoped
 * to one session. The constructor tries to create and own a local mutex, and IsFirst records
 * whether it did. The first copy calls Listen; a later copy calls SendToFirst with its message.
 * Dispose stops the listening loop and releases the mutex only if this copy owns it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraveRio.Services;

/// <summary>One running copy in this Windows session. A second copy hands its draverio: link, or "show",
/// to the first over a named pipe, then exits.</summary>
internal sealed class SingleInstance : IDisposable
{
    private static readonly string Name = "DraveRio.AIGrammatic." + Process.GetCurrentProcess().SessionId;

    private readonly Mutex mutex;
    private readonly CancellationTokenSource stop = new();

    public SingleInstance()
    {
        // With initiallyOwned true, ownership is granted only when this call creates the mutex; if
        // another copy already holds the name, createdNew is false and nothing is owned.
        mutex = new Mutex(initiallyOwned: true, @"Local\" + Name, out var createdNew);
        IsFirst = createdNew;
    }

    public bool IsFirst { get; }

    public static void SendToFirst(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Connect waits up to 3000 ms for the first copy's server; a timeout throws into the
            // catch, so the second copy only logs and carries on.
            pipe.Connect(3000);
            pipe.Write(Encoding.UTF8.GetBytes(message));
        }
        catch (Exception e)
        {
            Log.Error("the running copy didn't answer", e);
        }
    }

    /// <summary>Receives each message on a background loop and hands it on.</summary>
    public void Listen(Action<string> onMessage) => Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Each pass makes a fresh server that accepts one client, so messages are handled
                // one connection at a time.
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                // Reading to the end finishes when the client disposes its stream, so a message is
                // everything written before that close; empty messages are dropped.
                var message = await reader.ReadToEndAsync(stop.Token);
                if (message.Length > 0) onMessage(message);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                Log.Error("instance pipe", e);
                // A failed pass waits one second before the loop builds a new server.
                await Task.Delay(1000);
            }
        }
    });

    public void Dispose()
    {
        stop.Cancel();
        // Only the copy that created the mutex owns it, and releasing a mutex you don't own
        // throws.
        if (IsFirst) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
