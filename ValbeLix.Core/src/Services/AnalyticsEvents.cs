/*
 * Defines the analytics event names as string constants, so callers use a named member instead of
 * retyping the string. Each value is the member name in lowercase words joined by underscores,
 * except the four Feedback360 values, which use hyphens. The members are const, so the C# compiler
 * copies each value into every assembly that references it. Editing a value reaches another
 * assembly only after that assembly is rebuilt. The class holds no state and needs no call order.
 */
namespace ValbeLix.Core.Services;

public static class AnalyticsEvents
{
    /// <summary>
    /// Sign-in and app-lifecycle names. Only the first three values start with signin_; SignedOut
    /// and FirstLogin start with signed_ and first_, so a prefix match on signin_ leaves them out.
    /// </summary>
    public const string SigninStarted = "signin_started";
    public const string SigninCompleted = "signin_completed";
    public const string SigninFailed = "signin_failed";
    public const string SignedOut = "signed_out";
    public const string FirstLogin = "first_login";
    public const string AppOpened = "app_opened";

    /// <summary>
    /// Recording names start with recording_, but the two microphone values start with mic_, so a
    /// match on recording_ finds six of these eight names.
    /// </summary>
    public const string RecordingStarted = "recording_started";
    public const string RecordingStopped = "recording_stopped";
    public const string RecordingCheckinShown = "recording_checkin_shown";
    public const string RecordingCheckinContinued = "recording_checkin_continued";
    public const string RecordingAutoStopped = "recording_auto_stopped";
    public const string RecordingStartFailed = "recording_start_failed";
    public const string MicActivityDetected = "mic_activity_detected";
    public const string MicPromptSuppressed = "mic_prompt_suppressed";

    /// <summary>
    /// A single notification_action string covers actions; no constant here names an individual
    /// action.
    /// </summary>
    public const string NotificationShown = "notification_shown";
    public const string NotificationAction = "notification_action";

    /// <summary>
    /// The three insights_ values use the plural, while InsightViewed is the singular
    /// insight_viewed, so a prefix of insights_ matches only the requested, completed and failed
    /// names.
    /// </summary>
    public const string MeetingCreated = "meeting_created";
    public const string MeetingDeleted = "meeting_deleted";
    public const string MeetingViewed = "meeting_viewed";
    public const string InsightsRequested = "insights_requested";
    public const string InsightsCompleted = "insights_completed";
    public const string InsightsFailed = "insights_failed";
    public const string InsightViewed = "insight_viewed";
    public const string VoiceAnalysisRequested = "voice_analysis_requested";
    public const string ChatMessageSent = "chat_message_sent";
    public const string MeetingChatStarted = "meeting_chat_started";

    /// <summary>
    /// Every name from here through OnboardingBackClicked starts with onboarding_, while the two
    /// demo values start with demo_ instead. LinkedIn becomes one lowercase word:
    /// onboarding_linkedin_submitted, not onboarding_linked_in_submitted.
    /// </summary>
    public const string OnboardingPermissionGranted = "onboarding_permission_granted";
    public const string OnboardingPermissionsCompleted = "onboarding_permissions_completed";
    public const string OnboardingRecordingConsentAcknowledged = "onboarding_recording_consent_acknowledged";
    public const string OnboardingStarted = "onboarding_started";
    public const string OnboardingStepViewed = "onboarding_step_viewed";
    public const string OnboardingStepCompleted = "onboarding_step_completed";
    public const string OnboardingLinkedInSubmitted = "onboarding_linkedin_submitted";
    public const string OnboardingLinkedInEditStarted = "onboarding_linkedin_edit_started";
    public const string OnboardingLinkedInEditCompleted = "onboarding_linkedin_edit_completed";
    public const string OnboardingResearchStarted = "onboarding_research_started";
    public const string OnboardingResearchCompleted = "onboarding_research_completed";
    public const string OnboardingResearchFailed = "onboarding_research_failed";
    public const string OnboardingResearchRetried = "onboarding_research_retried";
    public const string OnboardingResearchSkipped = "onboarding_research_skipped";
    public const string OnboardingPathSelected = "onboarding_path_selected";
    public const string OnboardingContextSubmitted = "onboarding_context_submitted";
    public const string OnboardingProfileViewed = "onboarding_profile_viewed";
    public const string OnboardingProfileEditStarted = "onboarding_profile_edit_started";
    public const string OnboardingProfileEditCompleted = "onboarding_profile_edit_completed";
    public const string OnboardingGoalDraftStarted = "onboarding_goal_draft_started";
    public const string OnboardingGoalDraftCompleted = "onboarding_goal_draft_completed";
    public const string OnboardingGoalDraftFailed = "onboarding_goal_draft_failed";
    public const string OnboardingGoalEdited = "onboarding_goal_edited";
    public const string OnboardingSaveStarted = "onboarding_save_started";
    public const string OnboardingSaveFailed = "onboarding_save_failed";
    public const string OnboardingEnteredApp = "onboarding_entered_app";
    public const string OnboardingBackClicked = "onboarding_back_clicked";
    public const string DemoOnboardingStarted = "demo_onboarding_started";
    public const string DemoOnboardingCompleted = "demo_onboarding_completed";

    /// <summary>
    /// The two profile values have no settings_ prefix, so a settings_ match finds only
    /// settings_opened and settings_closed.
    /// </summary>
    public const string SettingsOpened = "settings_opened";
    public const string SettingsClosed = "settings_closed";
    public const string ProfileSaved = "profile_saved";
    public const string ProfileSaveFailed = "profile_save_failed";

    /// <summary>
    /// PlaybookIntakeStarted is listed with the goal names but its value starts with playbook_, not
    /// goal_.
    /// </summary>
    public const string GoalCreated = "goal_created";
    public const string GoalIntakeStarted = "goal_intake_started";
    public const string PlaybookIntakeStarted = "playbook_intake_started";
    public const string GoalUpdated = "goal_updated";
    public const string GoalCompleted = "goal_completed";
    public const string GoalReactivated = "goal_reactivated";

    public const string ResumeUploaded = "resume_uploaded";
    public const string ResumeUploadFailed = "resume_upload_failed";
    public const string ResumeDeleted = "resume_deleted";

    /// <summary>
    /// The Cta abbreviation stays one lowercase word, giving calendar_cta_shown.
    /// </summary>
    public const string CalendarCtaShown = "calendar_cta_shown";
    public const string CalendarCtaTapped = "calendar_cta_tapped";

    /// <summary>
    /// All eight roleplay values start with roleplay_, then split into call_, session_ and
    /// analysis_ groups.
    /// </summary>
    public const string RoleplayCallStarted = "roleplay_call_started";
    public const string RoleplayCallEnded = "roleplay_call_ended";
    public const string RoleplaySessionCreated = "roleplay_session_created";
    public const string RoleplaySessionViewed = "roleplay_session_viewed";
    public const string RoleplaySessionDeleted = "roleplay_session_deleted";
    public const string RoleplayAnalysisRequested = "roleplay_analysis_requested";
    public const string RoleplayAnalysisCompleted = "roleplay_analysis_completed";
    public const string RoleplayAnalysisFailed = "roleplay_analysis_failed";

    /// <summary>
    /// Upgrade tapped, checkout opened and checkout failed each appear twice, once with the
    /// paywall_ prefix and once with trial_banner_; trial_banner_shown has no paywall counterpart.
    /// </summary>
    public const string PaywallUpgradeTapped = "paywall_upgrade_tapped";
    public const string PaywallCheckoutOpened = "paywall_checkout_opened";
    public const string PaywallCheckoutFailed = "paywall_checkout_failed";
    public const string TrialBannerShown = "trial_banner_shown";
    public const string TrialBannerUpgradeTapped = "trial_banner_upgrade_tapped";
    public const string TrialBannerCheckoutOpened = "trial_banner_checkout_opened";
    public const string TrialBannerCheckoutFailed = "trial_banner_checkout_failed";
    /// <summary>
    /// These four values join words with hyphens and keep 360 attached, as in
    /// feedback360-cycle-created, so an exact match must use the hyphenated form.
    /// </summary>
    public const string Feedback360CycleCreated = "feedback360-cycle-created";
    public const string Feedback360CycleViewed = "feedback360-cycle-viewed";
    public const string Feedback360CycleDeleted = "feedback360-cycle-deleted";
    public const string Feedback360ParticipantAdded = "feedback360-participant-added";
}
