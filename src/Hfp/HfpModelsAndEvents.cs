namespace PhoneAppBridge.Hfp;
/// <summary>
/// Being a record, two instances compare equal when both Id and Name match.
/// </summary>
public sealed record HfpDeviceInfo(string Id, string Name);
/// <summary>
/// EndReason stays null unless the constructor is given one; both values are read-only after
/// construction.
/// </summary>
public class HfpCallStateChangedEventArgs : EventArgs { public HfpCallState State { get; } public string EndReason { get; } public HfpCallStateChangedEventArgs(HfpCallState state, string endReason = null) { State = state; EndReason = endReason; } }
