namespace PhoneAppBridge;

public sealed record PreflightResult(bool Ok, bool PhoneConnected, string PhoneDetail, bool AudioReady, string AudioDetail);
