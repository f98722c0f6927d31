/*
 * Lists the bridge's pairing states, each pinned to an integer from zero to six.
 */
namespace PhoneAppBridge;

public enum BridgePairState
{
    Loading            = 0,
    SelectHfpDevice    = 1,
    SelectCountry      = 2,
    RequestingToken    = 3,
    WaitingForClaim    = 4,
    Paired             = 5,
    PreflightFailed    = 6
}
