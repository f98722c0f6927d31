namespace PhoneAppBridge.Models;

/// <summary>Every WebSocket message carries its kind in <see cref="Type"/>.</summary>
public class WsEnvelope
{
    public string Type { get; set; } = "";
}

public sealed class OwnerInfo
{
    public string Username { get; set; } = "";
}

public sealed class PoolStateInfo
{
    public bool IsReady { get; set; } = true;
    public bool PoolBlocked { get; set; }
    public DateTime? PoolBlockedUntil { get; set; }
    public int SuspectedTodayCount { get; set; }
}

public sealed class HelloMsg : WsEnvelope
{
    public HelloMsg() => Type = "hello";
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public string BtDeviceName { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class WelcomeMsg : WsEnvelope
{
    public WelcomeMsg() => Type = "welcome";
    public bool Paired { get; set; }
    public OwnerInfo? Owner { get; set; }
    public PoolStateInfo? PoolState { get; set; }
}

public sealed class PairedMsg : WsEnvelope
{
    public PairedMsg() => Type = "paired";
    public OwnerInfo? Owner { get; set; }
}

public sealed class UnpairedMsg : WsEnvelope
{
    public UnpairedMsg() => Type = "unpaired";
}

public sealed class PoolStateMsg : WsEnvelope
{
    public PoolStateMsg() => Type = "poolState";
    public PoolStateInfo? PoolState { get; set; }
}

public sealed class PlaceCallMsg : WsEnvelope
{
    public PlaceCallMsg() => Type = "placeCall";
    public string CallId { get; set; } = "";
    public string Number { get; set; } = "";
}

public sealed class HangupMsg : WsEnvelope
{
    public HangupMsg() => Type = "hangup";
    public string CallId { get; set; } = "";
}

public sealed class SdpMsg : WsEnvelope
{
    public SdpMsg() => Type = "offer";
}

public sealed class IceMsg : WsEnvelope
{
    public IceMsg() => Type = "ice";
}

public sealed class RecordingUploadMsg : WsEnvelope
{
    public RecordingUploadMsg() => Type = "recordingUpload";
    public string CallId { get; set; } = "";
    public long DurationMs { get; set; }
    public int Seq { get; set; }
    public int Total { get; set; }
    public string Data { get; set; } = "";
}

public sealed class RecordingAckMsg : WsEnvelope
{
    public RecordingAckMsg() => Type = "recordingAck";
    public string CallId { get; set; } = "";
    public bool Ok { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
}
