/*
 * Four run outcomes; InProgress is zero, so an uninitialized outcome reads as InProgress.
 */
namespace Die.Core.Run;

public enum RunHistoryOutcome
{
    InProgress,
    Victory,
    Defeat,
    Ended
}
