namespace ValbeLix.Core.Diagnostics;

/// <summary>
/// Forwards handled exceptions that would otherwise be swallowed silently, so
/// field failures are visible. The host installs the handler at startup, so
/// Core itself stays dependency-free. With no handler installed this is a
/// no-op.
/// </summary>
public static class ErrorReporter
{
    /// Invoked for every captured exception; the string is a short context
    /// tag (e.g. "ProcessingRecoveryStore.Load").
    public static Action<Exception, string?>? Hook { get; set; }

    /// <summary>
    /// Capture without a context tag; the hook receives null.
    /// </summary>
    public static void Capture(Exception ex) => Capture(ex, null);

    public static void Capture(Exception ex, string? context)
    {
        // Reporting errors must never itself throw.
        try { Hook?.Invoke(ex, context); } catch { /* reporting is best-effort */ }
    }

    /// <summary>True when the first socket failure in the chain shows the
    /// machine is offline.</summary>
    public static bool IsOfflineFailure(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // Only the first socket exception in the chain decides; a deeper one is never looked
            // at.
            if (current is System.Net.Sockets.SocketException socket)
                return socket.SocketErrorCode is System.Net.Sockets.SocketError.NetworkDown
                    or System.Net.Sockets.SocketError.NetworkUnreachable
                    or System.Net.Sockets.SocketError.HostUnreachable
                    or System.Net.Sockets.SocketError.HostNotFound
                    or System.Net.Sockets.SocketError.TryAgain
                    or System.Net.Sockets.SocketError.NoData;
        }
        // No socket exception anywhere in the chain is treated as not offline.
        return false;
    }
}
