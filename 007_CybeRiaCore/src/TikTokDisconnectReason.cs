/*
 * Lists the causes that can be recorded for a disconnection, with None meaning no cause.
 */
namespace CybeRia.Core;

public enum TikTokDisconnectReason
{
    None,
    Transport,
    RoomOffline,
    UserRequested,
    Configuration,
    ReconnectExhausted,
    KeepaliveFailure,
    HostEnded,
    AccountGone,
    RoomClosed,
    RecoveryFailed
}
