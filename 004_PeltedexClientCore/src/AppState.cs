/*
 * Two enums with explicit integer values, naming application states and zone connection phases.
 */
namespace Peltedex.Client.Core;

public enum AppState
{
    Boot = 0,
    Login = 1,
    CharacterSelect = 2,
    World = 3
}

public enum ZonePhase
{
    Idle = 0,
    Connecting = 1,
    InWorld = 2,
    Reconnecting = 3,
    Failed = 4,
    Closed = 5
}
