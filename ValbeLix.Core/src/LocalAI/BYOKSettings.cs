using System.Text.Json;
using ValbeLix.Core.Backend;

namespace ValbeLix.Core.LocalAI;

/// <summary>
/// The bring-your-own-key inference provider: which provider is chosen, the model per provider
/// and the custom server URL live in a settings file beside local-ai-settings.json. API keys
/// never go into that file; they live only in the secret store handed to Configure.
/// </summary>
public static class BYOKSettings
{
    private static readonly object Gate = new();
    private static Payload? _cached;
    private static ISecretStore? _secrets;

    private sealed class Payload
    {
        public BYOKProvider Provider { get; set; }
        public Dictionary<BYOKProvider, string> Models { get; set; } = new();
        public string CustomServerUrl { get; set; } = "";
    }

    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "byok-settings.json");

    public static void Configure(ISecretStore secrets) => _secrets = secrets;

    public static BYOKProvider Provider
    {
        get { lock (Gate) return Load().Provider; }
        set
        {
            lock (Gate) { Load().Provider = value; Save(); }
            Services.Analytics.RegisterProcessingProperties();
        }
    }

    public static string CustomServerUrl
    {
        get { lock (Gate) return Load().CustomServerUrl; }
        set { lock (Gate) { Load().CustomServerUrl = value ?? ""; Save(); } }
    }

    /// <summary>
    /// The chat-completions address of the custom server, or null while the URL is not an
    /// absolute http(s) address. A bare server URL gets /v1/chat/completions appended, a URL
    /// ending in /v1 gets /chat/completions.
    /// </summary>
    public static Uri? CustomEndpoint
    {
        get
        {
            var text = CustomServerUrl.Trim().TrimEnd('/');
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
            if (text.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return uri;
            return new Uri(text + (text.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? "/chat/completions" : "/v1/chat/completions"));
        }
    }

    /// <summary>The ChatGPT plan needs a signed-in Codex CLI, Custom a server URL and a model id, the others a key.</summary>
    public static bool IsConfigured(BYOKProvider provider) => provider switch
    {
        BYOKProvider.ChatGPTPlan => ChatGPTPlanEngine.IsLikelyConnected,
        BYOKProvider.Custom => CustomEndpoint != null && Model(provider) != null,
        _ => ApiKey(provider) != null,
    };

    public static string? ApiKey(BYOKProvider provider) =>
        _secrets?.Get(KeyName(provider)) is { } key && !string.IsNullOrWhiteSpace(key) ? key : null;

    /// <summary>An empty key removes the saved one.</summary>
    public static void SetApiKey(BYOKProvider provider, string key)
    {
        var secrets = _secrets ?? throw new InvalidOperationException("BYOKSettings.Configure was not called.");
        key = key.Trim();
        if (key.Length == 0) secrets.Delete(KeyName(provider));
        else secrets.Set(KeyName(provider), key);
    }

    /// <summary>The model the user typed for this provider, or null when the default applies.</summary>
    public static string? Model(BYOKProvider provider)
    {
        lock (Gate) return Load().Models.TryGetValue(provider, out var model) && !string.IsNullOrWhiteSpace(model) ? model : null;
    }

    /// <summary>An empty model returns the provider to its default.</summary>
    public static void SetModel(BYOKProvider provider, string model)
    {
        lock (Gate)
        {
            model = model?.Trim() ?? "";
            if (model.Length == 0) Load().Models.Remove(provider);
            else Load().Models[provider] = model;
            Save();
        }
    }

    /// <summary>"" for the ChatGPT plan (the account's default) and for Custom (the server's own id).</summary>
    public static string DefaultModel(BYOKProvider provider) => provider switch
    {
        BYOKProvider.Anthropic => "claude-sonnet-4-5",
        BYOKProvider.OpenAI => "gpt-4.1",
        BYOKProvider.Gemini => "gemini-2.5-flash-lite",
        BYOKProvider.Grok => "grok-4-1-fast-non-reasoning",
        BYOKProvider.OpenRouter => "anthropic/claude-sonnet-4.5",
        _ => "",
    };

    /// <summary>The model a request uses: the chosen one, else the default.</summary>
    public static string EffectiveModel(BYOKProvider provider) => Model(provider) ?? DefaultModel(provider);

    public static string DisplayName(BYOKProvider provider) => provider switch
    {
        BYOKProvider.ChatGPTPlan => "ChatGPT plan",
        BYOKProvider.Anthropic => "Anthropic",
        BYOKProvider.OpenAI => "OpenAI",
        BYOKProvider.Gemini => "Google Gemini",
        BYOKProvider.Grok => "xAI Grok",
        BYOKProvider.OpenRouter => "OpenRouter",
        BYOKProvider.Custom => "Custom server",
        _ => provider.ToString(),
    };

    public static string KeyPlaceholder(BYOKProvider provider) => provider switch
    {
        BYOKProvider.Anthropic => "sk-ant-…",
        BYOKProvider.OpenAI => "sk-…",
        BYOKProvider.Gemini => "AIza…",
        BYOKProvider.Grok => "xai-…",
        BYOKProvider.OpenRouter => "sk-or-…",
        BYOKProvider.Custom => "Bearer token (optional)",
        _ => "",
    };

    private static string KeyName(BYOKProvider provider) => "byok-api-key-" + provider.ToString().ToLowerInvariant();

    private static Payload Load()
    {
        if (_cached is not null) return _cached;
        try
        {
            if (File.Exists(SettingsPath))
                _cached = JsonSerializer.Deserialize<Payload>(File.ReadAllText(SettingsPath));
        }
        catch { /* corrupt settings — start clean */ }
        return _cached ??= new Payload();
    }

    private static void Save()
    {
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a temp file and moved over the target, like LocalAISettings.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_cached!, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }
}
