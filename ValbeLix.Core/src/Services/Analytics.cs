// PostHog product analytics. Events are queued in memory and posted straight to
// PostHog's /capture/ endpoint on a timer. Every event carries the platform
// ("windows"), the app version/build and the shared AI-processing properties.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ValbeLix.Core.Config;
using ValbeLix.Core.LocalAI;

namespace ValbeLix.Core.Services;

public static class Analytics
{
    /// <summary>
    /// Events wait here until the timer flushes them; a failed post puts its event back at the
    /// tail, so ordering across a failure is not kept.
    /// </summary>
    private static readonly ConcurrentQueue<Dictionary<string, object>> Queue = new();
    /// <summary>
    /// Guards the distinct id, the identified flag, the processing properties, the configuration
    /// fields and timer creation.
    /// </summary>
    private static readonly object Lock = new();

    private static HttpClient _http = new();
    private static string _distinctId = NewAnonymousId();
    private static bool _enabled = true;
    private static bool _identified;
    private static Timer? _flushTimer;
    /// <summary>
    /// Enqueue drops every event while the key is empty or still starts with "REPLACE", so nothing
    /// is sent until Configure supplies a real key.
    /// </summary>
    private static string _apiKey = "REPLACE_WITH_POSTHOG_API_KEY";
    private static string _host = ValbeLixConfig.PostHogHost;

    // Captured once — the running build never changes mid-session.
    private static readonly string AppVersion = ReadAppVersion();
    /// <summary>
    /// Null when there is no "BuildNumber" metadata or it is "0"; the $app_build property is then
    /// left off.
    /// </summary>
    private static readonly string? AppBuild = ReadAppBuild();

    // Shared "which AI runs everything" facts, stamped onto every event once
    // registered.
    private static Dictionary<string, object> _processingProperties = new();

    /// Stamps the AI-processing facts onto every future analytics event.
    public static void RegisterProcessingProperties()
    {
        // Reading the settings may throw; in that case the previous processing properties stay in
        // force.
        try
        {
            var properties = new Dictionary<string, object>
            {
                ["processing_mode"] = LocalAISettings.IsOfflineMode ? "privateOffline" : "cloud",
                ["byok_provider"] = ProviderName(BYOKSettings.Provider),
            };
            properties["transcription_engine"] = LocalAISettings.ActiveTranscriptionModel switch
            {
                LocalTranscriptionModel.ParakeetV3 => "parakeet",
                LocalTranscriptionModel.WhisperSmall => "whisper",
                _ => "cloud",
            };
            // The dictionary is replaced whole, never mutated, so Enqueue under the same lock
            // never sees a half-built set.
            lock (Lock) { _processingProperties = properties; }
        }
        catch { /* a settings-read failure must never break analytics itself */ }
    }

    /// <summary>
    /// Unlisted providers map to "unknown" rather than throwing.
    /// </summary>
    public static string ProviderName(BYOKProvider provider) => provider switch
    {
        BYOKProvider.ChatGPTPlan => "chatgptPlan",
        BYOKProvider.Anthropic => "anthropic",
        BYOKProvider.OpenAI => "openai",
        BYOKProvider.Gemini => "gemini",
        BYOKProvider.Grok => "grok",
        BYOKProvider.OpenRouter => "openrouter",
        BYOKProvider.Custom => "custom",
        _ => "unknown",
    };

    /// Construction-time configuration, for the host (a console gate, tests).
    /// Idempotent — call once at host startup.
    public static void Configure(HttpClient? http = null, string? apiKey = null, string? host = null, bool enabled = true)
    {
        lock (Lock)
        {
            if (http != null) _http = http;
            if (apiKey != null) _apiKey = apiKey;
            // Trailing slashes are trimmed so host + "/capture/" never produces a double slash.
            if (host != null) _host = host.TrimEnd('/');
            // Disabling here makes Enqueue drop events, but events already queued are still posted
            // by the timer.
            _enabled = enabled;
        }
        if (enabled) RegisterProcessingProperties();
    }

    /// Switch from the anonymous device id to a signed-in user's id. PostHog's
    /// `$identify` links the two, so anonymous onboarding events count against
    /// the account rather than a device id. Idempotent.
    public static void Identify(string userId, string? email = null)
    {
        // Ids are trimmed and lowercased so "User@X " and "user@x" count as one person.
        var nextId = userId.Trim().ToLowerInvariant();
        string prevId;
        bool firstTime;
        lock (Lock)
        {
            prevId = _distinctId;
            firstTime = !_identified;
            _distinctId = nextId;
            _identified = true;
        }

        var setProps = new Dictionary<string, object>();
        // The anonymous id is sent only on the first identify after start or Reset, and only when
        // it differs, so the link is made once per anonymous id.
        if (firstTime && prevId != nextId) setProps["$anon_distinct_id"] = prevId;
        if (email != null) setProps["$set"] = new Dictionary<string, object> { ["email"] = email };
        Enqueue("$identify", setProps);
    }

    /// Must be called on sign-out so the next user on this device doesn't merge.
    public static void Reset()
    {
        lock (Lock)
        {
            // A fresh anonymous id means events after sign-out can't be attributed to the previous
            // user.
            _distinctId = NewAnonymousId();
            _identified = false;
        }
    }

    public static bool IsIdentified
    {
        get { lock (Lock) return _identified; }
    }

    public static void Capture(string eventName, IReadOnlyDictionary<string, object>? properties = null)
    {
        var props = new Dictionary<string, object>();
        // Caller properties are copied so stamping platform and version never mutates the caller's
        // dictionary.
        if (properties != null) foreach (var (k, v) in properties) props[k] = v;
        Enqueue(eventName, props);
    }

    /// PostHog has no dedicated screen API over HTTP — send the standard event
    /// `$screen` with the `$screen_name` property.
    public static void Screen(string screenName)
    {
        Enqueue("$screen", new Dictionary<string, object> { ["$screen_name"] = screenName });
    }

    /// Drains the queue now; stops at the first failed post and requeues that event.
    public static async Task FlushAsync(CancellationToken ct = default)
    {
        while (Queue.TryDequeue(out var item))
        {
            var ok = await PostAsync(item, ct).ConfigureAwait(false);
            // The failed event goes to the tail and the flush stops, so a down endpoint costs one
            // request per tick rather than a tight retry loop.
            if (!ok) { Queue.Enqueue(item); return; }
        }
    }

    private static void Enqueue(string eventName, Dictionary<string, object> properties)
    {
        // Checked before any work, so a disabled or unconfigured instance never starts the timer.
        if (!_enabled || string.IsNullOrEmpty(_apiKey) ||
            _apiKey.StartsWith("REPLACE", StringComparison.Ordinal)) return;

        // Platform and version overwrite a caller property of the same name;
        // the processing properties below only fill gaps.
        properties["platform"] = ValbeLixConfig.AnalyticsPlatform;
        properties["$app_version"] = AppVersion;
        if (AppBuild != null) properties["$app_build"] = AppBuild;

        string distinctId;
        lock (Lock)
        {
            distinctId = _distinctId;
            // TryAdd keeps a caller value of the same name over the shared processing property.
            foreach (var (k, v) in _processingProperties) properties.TryAdd(k, v);
        }

        var payload = new Dictionary<string, object>
        {
            ["api_key"] = _apiKey,
            ["event"] = eventName,
            ["distinct_id"] = distinctId,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
            ["properties"] = properties,
        };
        Queue.Enqueue(payload);

        EnsureFlushTimer();
    }

    public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(10);

    private static void EnsureFlushTimer()
    {
        // Unlocked fast path; the check is repeated under the lock so two threads can't both
        // create a timer.
        if (_flushTimer != null) return;
        lock (Lock)
        {
            if (_flushTimer != null) return;
            // The timer is never disposed; it runs for the process lifetime once any event is
            // queued.
            _flushTimer = new Timer(
                _ => _ = FlushSafeAsync(),
                null,
                FlushInterval,
                FlushInterval);
        }
    }

    private static async Task FlushSafeAsync()
    {
        try { await FlushAsync().ConfigureAwait(false); }
        catch { /* analytics must never throw into app code */ }
    }

    private static async Task<bool> PostAsync(Dictionary<string, object> payload, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");
            // Any non-success status or exception reports false, which makes FlushAsync requeue
            // the event.
            using var response = await _http.PostAsync(_host + "/capture/", content, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // ── Anonymous id ───────────────────────────────────────────────────────

    private static string NewAnonymousId() => $"anon-{Guid.NewGuid():D}";

    // ── App version ────────────────────────────────────────────────────────

    // Uses the informational version without its "+metadata" suffix. Falls
    // back to the assembly version, then to a fixed label, so this can never
    // omit the field.
    private static string ReadAppVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0];
        // Empty informational version falls back to the assembly version, then to "dev"; e.g.
        // "1.4.2+abc" becomes "1.4.2".
        return (string.IsNullOrEmpty(info) ? asm.GetName().Version?.ToString() : info) ?? "dev";
    }

    private static string? ReadAppBuild()
    {
        var entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var value = entry.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildNumber")?.Value;
        return string.IsNullOrEmpty(value) || value == "0" ? null : value;
    }
}
