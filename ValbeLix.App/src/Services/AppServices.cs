using System.Net.Http;
using System.Threading;
using ValbeLix.Audio;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Config;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;

namespace ValbeLix.App.Services;

/// <summary>
/// Dependency container handed to each view. Keeps views constructible
/// without a DI framework.
/// </summary>
public sealed class AppServices
{
    public required HttpClient Http { get; init; }
    public required SupabaseClient Supabase { get; init; }

    // Stores
    public required AuthStore Auth { get; init; }
    public required ProfileStore Profile { get; init; }
    public required MeetingStore Meetings { get; init; }
    public required ChatStore Chat { get; init; }
    public required PlaybookStore Playbooks { get; init; }
    public required PeopleStore People { get; init; }
    public required JobsStore Jobs { get; init; }
    public required InsightStore Insights { get; init; }
    public required RoleplayStore Roleplay { get; init; }
    public required Feedback360Store Feedback { get; init; }
    public required AboutMeStore AboutMe { get; init; }

    // Services
    public required CalendarService Calendar { get; init; }
    /// <summary>
    /// Tokens for roleplay sessions, distinct from the Roleplay store above.
    /// </summary>
    public required RoleplayService RoleplayTokens { get; init; } // name avoids Roleplay store clash
    public required BillingService Billing { get; init; }
    public required OnboardingService Onboarding { get; init; }

    // Audio
    public required RecordingManager Recording { get; init; }

    // Local-first AI
    public required LocalModelManager LocalModels { get; init; }
    public required LocalMeetingAI LocalAI { get; init; }
    public required LocalTranscriptionService LocalTranscription { get; init; }
    public required RemoteFileTranscriber RemoteFileTranscription { get; init; }
    public required GranolaImporter Granola { get; init; }

    /// <summary>Navigation bridge: a route such as "home", "meeting/&lt;id&gt;" or "settings/mcp".</summary>
    public Action<string>? Navigate { get; set; }

    /// <summary>
    /// Set while a separate recording session owns the microphone, so other
    /// live-audio navigation can check it first.
    /// </summary>
    public bool ExternalRecordingSessionActive { get; set; }

    /// <summary>
    /// Builds the whole graph once; the order matters because later objects take earlier ones as
    /// arguments.
    /// </summary>
    public static AppServices Create()
    {
        // One shared HttpClient for the backend, chat, model downloads, transcription and imports.
        var http = new HttpClient();
        var secrets = new DpapiSecretStore();
        // BYOK settings read and write through the same encrypted store as the sign-in session.
        BYOKSettings.Configure(secrets);
        // No whole-request cap on a private host: llama-server evaluates the
        // prompt before the first token, and a 100-page pasted document is
        // minutes of prompt processing on CPU.
        PrivateInference.Configure(new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan });
        var supabase = new SupabaseClient(http, secrets, ValbeLixConfig.SupabaseUrl, ValbeLixConfig.SupabaseAnonKey);
        // The chat stream asks for a valid token on each request instead of holding one, so it
        // follows refreshes and sign-outs.
        var chatStream = new SseChatClient(http, supabase.TryGetValidAccessTokenAsync);
        var profile = new ProfileStore(supabase);
        var playbooks = new PlaybookStore(supabase);
        var aboutMe = new AboutMeStore(supabase);

        // The local context caches the user's row so the assistant's system
        // prompt can be built synchronously on every send.
        var localContext = new LocalUserContextProvider(profile, aboutMe, playbooks,
            () => supabase.Session?.UserId);
        // The cached user row is dropped on sign-out so the next account's prompt never carries
        // the previous user's details.
        supabase.AuthStateChanged += signedIn => { if (!signedIn) localContext.Clear(); };
        // Meetings use this same instance, so both see the same cached user context.
        var localAI = new LocalMeetingAI(localContext);

        return new AppServices
        {
            Http = http,
            Supabase = supabase,
            Auth = new AuthStore(supabase),
            Profile = profile,
            Meetings = new MeetingStore(supabase, localAI),
            Chat = new ChatStore(supabase, chatStream),
            Playbooks = playbooks,
            People = new PeopleStore(supabase),
            Jobs = new JobsStore(supabase),
            Insights = new InsightStore(supabase),
            Roleplay = new RoleplayStore(supabase)
            {
                // A deleted session takes its saved call audio (RoleplayCallWindow's mixed m4a) with it.
                DeleteLocalAudio = session =>
                {
                    if (session.AudioFileName is { } name) System.IO.File.Delete(System.IO.Path.Combine(RecordingPaths.RecordingsDir, name));
                },
            },
            Feedback = new Feedback360Store(supabase),
            AboutMe = aboutMe,
            Calendar = new CalendarService(supabase),
            // No base URL given: RoleplayService falls back to its default.
            RoleplayTokens = new RoleplayService(http, supabase),
            Billing = new BillingService(supabase),
            Onboarding = new OnboardingService(supabase),
            Recording = new RecordingManager(),
            LocalModels = new LocalModelManager(http),
            LocalAI = localAI,
            LocalTranscription = new LocalTranscriptionService(),
            RemoteFileTranscription = new RemoteFileTranscriber(http, supabase.TryGetValidAccessTokenAsync),
            Granola = new GranolaImporter(http, secrets)
        };
    }

    /// <summary>Called on sign-out so no data leaks across accounts.</summary>
    public void ClearAllStores()
    {
        // Every store holding per-user data must be listed here; one left out keeps the last
        // account's data after sign-out. The local AI context is cleared separately through
        // AuthStateChanged.
        Profile.Clear();
        Meetings.Clear();
        Chat.Clear();
        Playbooks.Clear();
        People.Clear();
        Jobs.Clear();
        Insights.Clear();
        Roleplay.Clear();
        Feedback.Clear();
        AboutMe.Clear();
        Calendar.ClearCache();
    }
}
