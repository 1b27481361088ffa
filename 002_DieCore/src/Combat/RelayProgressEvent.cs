/*
 * Game event carrying a RelayState value to report relay progress.
 */
namespace Die.Core.Combat;

public sealed record RelayProgressEvent(RelayState State) : GameEvent;
