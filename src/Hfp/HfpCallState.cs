namespace PhoneAppBridge.Hfp;

/// <summary>
/// Numbers are explicit, so reordering members never changes stored or cast values.
/// </summary>
public enum HfpCallState
{
    Idle    = 0,  // on hook, no call
    Dialing = 1,  // outgoing call in progress
    Ringing = 2,  // inbound call ringing
    Active  = 3,  // answered (either direction)
    Busy = 4,
    Ended = 5
}
