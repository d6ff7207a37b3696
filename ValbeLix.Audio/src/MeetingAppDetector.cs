using System;
using System.Collections.Generic;
using System.Management;

namespace ValbeLix.Audio;

/// <summary>See <see cref="MeetingAppDetector"/>.</summary>
public sealed record DetectedMeetingApp(string DisplayName, string ProcessName, uint ProcessId);

/// <summary>
/// Labels an in-progress recording by the app that's capturing the mic. This is only a
/// label.
///
/// Heuristic, deliberately narrow:
/// 1. For each active capture session, walk the process and up to 5 ancestors (helper processes
///    often keep the real identity on a parent process).
/// 2. If anywhere in that chain matches <see cref="Blocklist"/> (other recording / dictation apps
///    that use the mic themselves), refuse to classify at all: returning null means "don't pin".
/// 3. Otherwise, a chain match on <see cref="MeetingApps"/> wins outright. A browser match is a
///    weaker signal (any site capturing the mic, not specifically a meeting) and is only returned
///    if no chain in any session produced a meeting-app match; the first browser seen is kept.
///
/// <para>The whole lookup is static and offline — WMI parent-process reads only.</para>
///
/// <para>Testability: <see cref="Detect"/> takes already-snapshotted
/// <see cref="CaptureSessionInfo"/>s (not live enumerator handles), so unit tests can build a
/// list directly without needing a real audio device. A WMI parent-PID read that fails ends the
/// walk at that link; the walk is capped at 5 hops.</para>
/// </summary>
public static class MeetingAppDetector
{
    /// <summary>Dedicated meeting clients, keyed by process name — a match wins outright.</summary>
    private static readonly Dictionary<string, string> MeetingApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Zoom"] = "Zoom",
        ["ms-teams"] = "Microsoft Teams",
        ["Teams"] = "Microsoft Teams",
        ["Webex"] = "Webex",
        ["CiscoCollabHost"] = "Webex",
        ["slack"] = "Slack",
        ["Discord"] = "Discord",
    };

    /// <summary>
    /// Browsers only supply a fallback label. The first browser link met across all sessions is
    /// kept, and a later meeting-app match still replaces it.
    /// </summary>
    private static readonly Dictionary<string, string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = "Google Meet (Chrome)",
        ["msedge"] = "Microsoft Edge",
        ["firefox"] = "Firefox",
        ["brave"] = "Brave",
        ["arc"] = "Arc",
    };

    /// <summary>Other recording / dictation apps — a match anywhere in the chain aborts
    /// classification for the whole call (don't risk falsely pinning someone else's app).</summary>
    private static readonly HashSet<string> Blocklist = new(StringComparer.OrdinalIgnoreCase)
    {
        "WisprFlow",
        "Monologue",
        "ScreenStudio",
        "Descript",
        "Loom",
        "MacWhisper",
        "Typeless",
    };

    /// <summary>Classifies in-progress capture sessions (snapshotted via
    /// <see cref="MicUsageDetector.QueryActiveCaptureSessions"/>) — null means "don't pin"
    /// (blocklist hit, no match, or no sessions at all).</summary>
    public static DetectedMeetingApp Detect(IReadOnlyList<CaptureSessionInfo> capturingSessions)
    {
        // An empty session list never enters the loop and yields null.
        DetectedMeetingApp browserFallback = null;
        foreach (CaptureSessionInfo session in capturingSessions)
        {
            foreach ((string name, uint pid) in WalkParentChain(session.ProcessName, session.ProcessId))
            {
                // Checks run per link in walk order. A meeting-app match returns before later
                // links or later sessions are walked, so a blocklisted name there is never seen.
                if (Blocklist.Contains(name))
                    return null;

                if (MeetingApps.TryGetValue(name, out string label))
                    return new DetectedMeetingApp(label, name, pid);

                if (browserFallback is null && Browsers.TryGetValue(name, out string browserLabel))
                    browserFallback = new DetectedMeetingApp(browserLabel, name, pid);
            }
        }

        return browserFallback;
    }

    /// <summary>Yields the process name of <paramref name="pid"/> first, then each ancestor in
    /// turn, up to 5 ancestors deep. Stops early if a parent can't be determined (the process
    /// just exited between polls) rather than faking a signal.
    ///
    /// <para>Every chain link is yielded along with its own pid: the caller needs the
    /// MEETING process's pid (e.g. the Zoom.exe that owns a helper process), not the
    /// snapshot's pid.</para></summary>
    private static IEnumerable<(string ProcessName, uint ProcessId)> WalkParentChain(string name, uint pid)
    {
        // The chain yields at most six links: the capturing process plus five ancestors.
        yield return (name, pid);
        uint current = pid;
        for (int hop = 0; hop < 5; hop++)
        {
            uint parent;
            try
            {
                parent = GetParentPid(current);
            }
            catch
            {
                yield break; // WMI read failed — keep just what we already have.
            }
            // A zero parent or a self-reference would not advance the walk, so it ends here
            // instead of repeating the same pid.
            if (parent == 0 || parent == current)
                yield break;

            // If the parent has exited, this returns a "pid-N" name that matches no table, and the
            // walk still continues from that pid.
            string parentName = MicUsageDetector.TryGetProcessName(parent);
            yield return (parentName, parent);
            current = parent;
        }
    }

    /// <summary>Win32_Process.ParentProcessId via WMI — returns 0 if the row is gone (common for
    /// short-lived processes; the caller handles 0 as "stop walking").</summary>
    private static uint GetParentPid(uint pid)
    {
#pragma warning disable CA1416 // WMI access is Windows-only by design
        // ProcessId is unique in Win32_Process, so the loop reads at most one row; no row falls
        // through to 0.
        using var searcher = new ManagementObjectSearcher(
            $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {pid}");
        foreach (ManagementObject obj in searcher.Get())
            return (uint)obj["ParentProcessId"];
#pragma warning restore CA1416
        return 0;
    }
}
