using System;

namespace ValbeLix.Core.Config
{
    /// <summary>
    /// Build-time configuration baked into the apps. The Supabase "anon" key
    /// is publishable by design, so never put a service-role key here.
    /// </summary>
    public static class ValbeLixConfig
    {
        /// <summary>Base URL of the Supabase project.</summary>
        public const string SupabaseUrl = "https://your-project.example";

        /// <summary>Publishable Supabase anon key.</summary>
        public const string SupabaseAnonKey = "REPLACE_WITH_SUPABASE_ANON_KEY";

        /// <summary>OAuth deep-link callback.</summary>
        public const string AuthCallbackUrl = "valbelix://auth/callback";

        /// <summary>Google Calendar read-only OAuth scope.</summary>
        public const string GoogleCalendarScope = "https://www.googleapis.com/auth/calendar.readonly";

        /// <summary>Endpoint that issues LiveKit tokens.</summary>
        public const string LiveKitTokenEndpoint = "https://coach.example/api/LKgetToken";

        /// <summary>
        /// Validate checks only the Supabase URL and anon key, so the analytics and Sentry values
        /// here are never checked at startup.
        /// </summary>
        public const string PostHogApiKey = "YOUR_POSTHOG_API_KEY";

        public const string PostHogHost = "https://us.i.posthog.com";

        public const string AnalyticsPlatform = "windows";

        public const string SentryDsn = "YOUR_SENTRY_DSN";

        public const string MeetingSource = "windows";

        public static string FunctionsBaseUrl => SupabaseUrl + "/functions/v1";

        /// <summary>
        /// Validate that required build-time configuration was baked in.
        /// Call at app startup; throws with an actionable message otherwise.
        /// </summary>
        public static void Validate()
        {
            // Requires an absolute URL with the https scheme, so http or relative values fail.
            if (!Uri.TryCreate(SupabaseUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != "https")
                throw new InvalidOperationException("ValbeLixConfig.SupabaseUrl is not a valid https URL: " + SupabaseUrl);
            // The prefix test is ordinal, and any key shorter than 40 characters is also rejected.
            if (SupabaseAnonKey.StartsWith("REPLACE", StringComparison.Ordinal) || SupabaseAnonKey.Length < 40)
                throw new InvalidOperationException("ValbeLixConfig.SupabaseAnonKey is not configured.");
        }
    }
}
