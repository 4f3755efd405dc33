/*
 * Checks the Ptp codec on byte arrays built by hand or by Ptp.BuildDelayRequest: reading a
 * timestamp, reading back the header's fields and flags, and refusing datagrams shorter than a
 * header or an Announce.
 */
using Xunit;

namespace PTPCheck.Tests;

/// <summary>The codec that the window's jobs rest on.</summary>
public class PtpTests
{
    [Fact]
    public void ReadTimestamp_Joins48BitSecondsAndNanoseconds()
    {
        // Offset 1 skips byte 0. The seconds 0x000100000002 are 2^32 + 2 = 4294967298, and the
        // nanoseconds 0x1DCD6500 are 500000000, or 0.5 s.
        byte[] buffer = [0xFF, 0x00, 0x01, 0x00, 0x00, 0x00, 0x02, 0x1D, 0xCD, 0x65, 0x00];
        Assert.Equal(4294967298.5, Ptp.ReadTimestamp(buffer, 1));
    }

    [Fact]
    public void ParseHeader_ReadsBackADelayRequest()
    {
        byte[] identity = [1, 2, 3, 4, 5, 6, 7, 8];
        PtpHeader header = Ptp.ParseHeader(Ptp.BuildDelayRequest(5, identity, 0xABCD))!;
        Assert.Equal(PtpMessageType.DelayReq, header.MessageType);
        Assert.Equal(2, header.Version);
        Assert.Equal(Ptp.SyncLength, header.MessageLength);
        Assert.Equal(5, header.Domain);
        Assert.Equal(identity, header.SourceClockIdentity);
        Assert.Equal(1, header.SourcePortNumber);
        Assert.Equal(0xABCD, header.SequenceId);
        Assert.Equal(127, header.LogMessageInterval);
        Assert.False(header.TwoStep);
        Assert.Equal(0, header.CorrectionNanoseconds);
    }

    [Fact]
    public void ParseHeader_ReadsFlagsCorrectionAndInterval()
    {
        byte[] buffer = new byte[Ptp.HeaderLength];
        buffer[0] = 0xB8; // transportSpecific in the high nibble, FOLLOW_UP below it
        // Flag octets 0x02 and 0x39 set twoStep, leap61, ptpTimescale, timeTraceable and
        // frequencyTraceable, but not unicast, leap59 or currentUtcOffsetValid.
        buffer[6] = 0x02;
        buffer[7] = 0x39;
        // The correction field is big-endian in units of 2^-16 ns, hence the reversed bytes:
        // -98304 / 65536 = -1.5.
        BitConverter.GetBytes(-98304L).Reverse().ToArray().CopyTo(buffer, 8); // -1.5 ns in 2^-16 ns
        // As a signed byte, 0xFD is a log interval of -3, so 2^-3 = 0.125 s.
        buffer[33] = 0xFD;
        PtpHeader header = Ptp.ParseHeader(buffer)!;
        Assert.Equal(PtpMessageType.FollowUp, header.MessageType);
        Assert.True(header.TwoStep && header.Leap61 && header.PtpTimescale && header.TimeTraceable && header.FrequencyTraceable);
        Assert.False(header.Unicast || header.Leap59 || header.CurrentUtcOffsetValid);
        Assert.Equal(-1.5, header.CorrectionNanoseconds);
        Assert.Equal(0.125, header.MessageIntervalSeconds);
    }

    [Fact]
    public void Parse_RefusesShortDatagrams()
    {
        Assert.Null(Ptp.ParseHeader(new byte[Ptp.HeaderLength - 1]));
        PtpHeader header = Ptp.ParseHeader(new byte[Ptp.AnnounceLength])!;
        Assert.Null(Ptp.ParseAnnounce(header, new byte[Ptp.AnnounceLength - 1]));
        Assert.NotNull(Ptp.ParseAnnounce(header, new byte[Ptp.AnnounceLength]));
    }
}
