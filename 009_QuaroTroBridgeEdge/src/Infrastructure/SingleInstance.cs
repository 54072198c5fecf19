using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Enforces a single instance of Bridge.Edge. It uses a live-process check, a named
/// mutex and a per-user named pipe.
///
/// <para>
/// The mutex is created under a Global\ name. If that name cannot be created or opened
/// (for example, the privilege is missing or a cross-session ACL blocks it), it falls
/// back to a session-local name. If that also fails, the live-process check decides alone.
/// </para>
///
/// <para>
/// The pipe server listens on a per-user pipe name
/// (<c>QuaroTro.Bridge.Edge.{UserName}</c>). A PipeSecurity ACE grants access only to
/// the current user's own SID. A second instance connects and signals
/// <see cref="ActivationRequested"/>, which the first instance interprets as
/// "bring your window forward".
/// </para>
/// </summary>
public sealed class SingleInstance : IDisposable
{
    // Win32 named objects must stay within MAX_PATH. Keep these names well under the limit.
    private const string MutexName = @"Global\QuaroTroBridgeEdge_SingleInstance";
    /// <summary>
    /// Session-local names only exclude launches within the same logon session.
    /// </summary>
    private const string LocalMutexName = @"Local\QuaroTroBridgeEdge_SingleInstance";
    private const string PipePrefix = "QuaroTro.Bridge.Edge.";
    private const string ActivateMessage = "ACTIVATE";

    private readonly string _pipeName;
    private readonly TaskCompletionSource _listenerReady;
    private readonly Func<bool> _isAnotherKioskRunning;
    private NamedPipeServerStream? _serverPipe;
    private Task? _listenTask;
    private readonly CancellationTokenSource _cts = new();
    private Mutex? _mutex;
    private bool _disposed;
    private bool _pipeStopped;

    public bool IsFirstInstance { get; }

    public event EventHandler? ActivationRequested;

    public SingleInstance()
        : this(PipePrefix + Environment.UserName, MutexName, null)
    {
    }

    /// <summary>
    /// Test seam. A null <paramref name="mutexName"/> selects the original
    /// pipe-only arbitration (no kiosk probe, no mutex). A non-null name runs the
    /// probe → best-effort-mutex → local-mutex-fallback path against that
    /// fully-qualified mutex name. Tests can therefore use a private
    /// <c>Local\QuaroTroBridgeEdge_Test_{guid}</c> name instead of the real
    /// kiosk mutex.
    /// </summary>
    internal SingleInstance(
        string pipeName,
        string? mutexName = null,
        Func<bool>? isAnotherKioskRunning = null)
    {
        _pipeName = pipeName;
        // Asynchronous continuations keep a waiter on the ready signal from running inline on the
        // listen loop's thread.
        _listenerReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _isAnotherKioskRunning = isAnotherKioskRunning ?? SiblingKioskDetector.IsAnotherKioskRunning;
        IsFirstInstance = Initialize(mutexName);
    }

    private bool Initialize(string? mutexName)
    {
        if (mutexName is null)
        {
            // Original pipe-only path: the connect probe is the only
            // arbitration between racing starts.
            if (TrySendActivation())
            {
                // A kiosk instance already holds the pipe. Bring it
                // to the front and exit.
                return false;
            }
            StartListening();
            return true;
        }

        // Production path. Signal 1 is a live kiosk process (defense in depth).
        // The mutex may fall back to a session-local name, so name agreement alone
        // cannot prove there is no sibling.
        if (_isAnotherKioskRunning())
        {
            // A sibling with a live listener is a running first instance. A sibling that cannot be
            // reached may be racing or shutting down, so the primary mutex decides instead. The
            // session-local fallback cannot see a sibling in another session, so without the
            // primary name the probe still decides alone.
            if (TrySendActivation() || !TryAcquireNamedMutex(mutexName, out bool ownedPrimary) || !ownedPrimary)
            {
                Log.Information("SingleInstance: another live Bridge.Edge kiosk detected — this launch is a second instance, sending ACTIVATE and exiting");
                return false;
            }

            Log.Information("SingleInstance: sibling kiosk unreachable and mutex acquired — first instance");
            StartListening();
            return true;
        }

        // Reached only when the process probe found no sibling. The mutex then decides between
        // launches the probe did not see.
        if (!AcquireBestEffortMutex(mutexName))
        {
            Log.Information("SingleInstance: single-instance mutex already held by a racing launch — second instance, sending ACTIVATE and exiting");
            TrySendActivation();
            return false;
        }

        Log.Information("SingleInstance: no other kiosk detected and mutex acquired — first instance");
        StartListening();
        return true;
    }

    /// <summary>Tries the given mutex name first, then the session-local fallback.</summary>
    private bool AcquireBestEffortMutex(string mutexName)
    {
        // A true result means the name was usable. Ownership is a separate flag, and it is true
        // only when this call created the mutex.
        if (TryAcquireNamedMutex(mutexName, out bool ownedPrimary))
        {
            return ownedPrimary;
        }

        Log.Warning(
            "SingleInstance: '{Mutex}' could not be created/opened (likely missing SeCreateGlobalPrivilege or a cross-session ACL) — falling back to session-local '{Local}'",
            mutexName,
            LocalMutexName);

        if (TryAcquireNamedMutex(LocalMutexName, out bool ownedLocal))
        {
            return ownedLocal;
        }

        Log.Warning(
            "SingleInstance: session-local mutex '{Local}' was also unavailable — relying solely on the live-process check",
            LocalMutexName);
        // With neither name usable, the earlier process probe is the only check, and it already
        // found no sibling.
        return true;
    }

    /// <summary>
    /// Creates or opens the named mutex and requests initial ownership. Returns false
    /// when the name cannot be created or opened at all.
    /// </summary>
    private bool TryAcquireNamedMutex(string name, out bool owned)
    {
        try
        {
            // The created flag becomes ownership. A mutex that already exists counts as held by
            // another launch, even if nobody currently owns it. _mutex keeps the handle, and with
            // it the name, until Dispose.
            _mutex = new Mutex(initiallyOwned: true, name, out owned);
            return true;
        }
        catch (AbandonedMutexException abandoned)
        {
            // The original holder died without releasing the mutex. Adopting
            // ownership here makes the fresh instance the sole owner.
            _mutex = abandoned.Mutex;
            owned = true;
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            // Only access-denied and cannot-open mean "name unavailable". Any other exception
            // escapes the constructor.
            _mutex = null;
            owned = false;
            return false;
        }
    }

    /// <summary>
    /// On a second instance the listener never starts, so this wait only ends at the timeout.
    /// </summary>
    internal Task WaitForListenerReadyAsync(TimeSpan timeout) =>
        _listenerReady?.Task.WaitAsync(timeout) ?? Task.CompletedTask;

    private bool TrySendActivation()
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.Out);
            // With no server listening, this fails within 500 ms with a TimeoutException, and the
            // method returns false.
            client.Connect((int)ClientConnectTimeout.TotalMilliseconds);
            using var writer = new StreamWriter(client);
            writer.AutoFlush = true;
            // Write, not WriteLine: the server compares the whole stream text to "ACTIVATE"
            // exactly, so a trailing newline would not match.
            writer.Write(ActivateMessage);
            return true;
        }
        // TimeoutException does not derive from IOException, so catch both.
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
    }

    private void StartListening()
    {
        _listenTask = Task.Run(async () =>
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                NamedPipeServerStream? pipe = null;
                try
                {
                    // The pipe allows one server instance and serves one connection, so each loop
                    // iteration creates a fresh one.
                    pipe = CreateServerPipe();
                    _serverPipe = pipe;
                    // Set only once a server pipe exists, so a client connecting after the wait
                    // finds a listener.
                    _listenerReady?.TrySetResult();

                    await pipe.WaitForConnectionAsync(_cts.Token);
                    using var reader = new StreamReader(pipe);
                    // Reads until the client closes its end. The message is the whole stream.
                    string message = await reader.ReadToEndAsync(_cts.Token);

                    // The pipe is disposed before the event is raised, so a slow handler does not
                    // hold the connection open.
                    pipe.Dispose();
                    pipe = null;
                    _serverPipe = null;

                    if (message == ActivateMessage)
                    {
                        // Raised on a thread-pool thread. UI subscribers must marshal to the UI
                        // thread themselves.
                        ActivationRequested?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (OperationCanceledException)
                {
                    pipe?.Dispose();
                    break;
                }
                catch (IOException)
                {
                    // A broken connection or a failed read ends only this iteration. The loop
                    // recreates the pipe and keeps listening.
                    pipe?.Dispose();
                    _serverPipe = null;
                }
            }
        });
    }

    /// <summary>
    /// Creates the non-inheritable activation pipe server. Only the current
    /// user's SID gets read/write access.
    /// </summary>
    private NamedPipeServerStream CreateServerPipe()
    {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        var pipeSecurity = new PipeSecurity();
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            identity.User!,
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        // Inbound only, at most one instance, a 256-byte input buffer and no output buffer, since
        // the server never writes.
        return new NamedPipeServerStream(
            _pipeName,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            256,
            0,
            pipeSecurity,
            System.IO.HandleInheritability.None);
    }

    /// <summary>
    /// Stops the activation-signal named pipe listener early. The WinForms
    /// main-window/tray lifecycle must NOT depend on this.
    /// </summary>
    public void StopActivationPipe()
    {
        StopActivationPipeCore();
    }

    /// <summary>
    /// Cancels the listen loop, closes the in-flight server pipe and waits
    /// briefly for the loop task to observe the cancellation. It is idempotent:
    /// the _pipeStopped guard keeps StopActivationPipe and Dispose from both running it.
    /// </summary>
    private void StopActivationPipeCore()
    {
        if (_pipeStopped)
        {
            return;
        }
        _pipeStopped = true;

        // Cancel first so the loop exits instead of recreating a pipe. Disposing the current pipe
        // then releases a pending connection wait.
        _cts.Cancel();
        _serverPipe?.Dispose();
        _serverPipe = null;

        try
        {
            // The wait is bounded at 2 s. If the loop is still running after that, teardown
            // carries on without it.
            _listenTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // Listener task ended (cancelled/faulted) — nothing more to stop.
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The pipe is stopped before _cts is disposed, because the listen loop still reads
        // _cts.Token.
        StopActivationPipeCore();
        _cts.Dispose();
        try
        {
            // The mutex goes last, so the name stays held until the activation pipe is down.
            _mutex?.Dispose();
        }
        catch (Exception ex)
        {
            // Mutex.Dispose can throw on a crash path. The OS reclaims the handle on process exit anyway.
            Log.Warning(ex, "SingleInstance: mutex dispose threw on teardown (OS reclaims the handle on process exit)");
        }
        _mutex = null;
    }

    private static readonly TimeSpan ClientConnectTimeout = TimeSpan.FromMilliseconds(500);
}
