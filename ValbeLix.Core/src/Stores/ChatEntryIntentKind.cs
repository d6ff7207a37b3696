/*
 * Two-member enum; an unset value defaults to SetGoal, the zero member.
 */
namespace ValbeLix.Core.Stores;

public enum ChatEntryIntentKind { SetGoal, PlanGoal }
