/*
 * Two plain enums whose cases are numbered from zero in declaration order.
 */
namespace ValbeLix.Core.Models;

public enum MomentVerdict { For, Undercut, Against }

public enum ChapterVerdict { WentWell, CouldImprove, Quiet, Unknown, Reflect }
