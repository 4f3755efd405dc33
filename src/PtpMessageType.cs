namespace PTPCheck;

/// <summary>
/// messageType, the low nibble of the first header byte (IEEE 1588-2008 table 19), for the
/// messages the monitor handles.
/// </summary>
public enum PtpMessageType : byte
{
    Sync = 0x0,
    DelayReq = 0x1,
    FollowUp = 0x8,
    DelayResp = 0x9,
    Announce = 0xB,
}
