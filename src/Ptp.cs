using System.Buffers.Binary;

namespace PTPCheck;

/// <summary>
/// Parsed PTP common header (IEEE 1588-2008). All multi-byte fields on the wire are
/// big-endian. The property order follows the wire order.
/// </summary>
public sealed record PtpHeader
{
    public required PtpMessageType MessageType { get; init; }
    public required int Version { get; init; }
    public required int MessageLength { get; init; }
    public required byte Domain { get; init; }
    public required ushort Flags { get; init; }
    public required double CorrectionNanoseconds { get; init; }
    /// <summary>
    /// Eight bytes copied from the buffer, so later changes to the buffer do not affect it.
    /// </summary>
    public required byte[] SourceClockIdentity { get; init; }
    public required ushort SourcePortNumber { get; init; }
    public required ushort SequenceId { get; init; }
    public required sbyte LogMessageInterval { get; init; }

    /// <summary>
    /// Bits 0x0200 and 0x0400 are in the first flag octet; the remaining properties read bits in
    /// the second octet.
    /// </summary>
    public bool TwoStep => (Flags & 0x0200) != 0;
    public bool Unicast => (Flags & 0x0400) != 0;
    public bool Leap61 => (Flags & 0x0001) != 0;
    public bool Leap59 => (Flags & 0x0002) != 0;
    public bool CurrentUtcOffsetValid => (Flags & 0x0004) != 0;
    public bool PtpTimescale => (Flags & 0x0008) != 0;
    public bool TimeTraceable => (Flags & 0x0010) != 0;
    public bool FrequencyTraceable => (Flags & 0x0020) != 0;

    /// <summary>
    /// Example: LogMessageInterval 1 gives 2 s, -3 gives 0.125 s; 0x7F gives 2^127.
    /// </summary>
    public double MessageIntervalSeconds => Math.Pow(2, LogMessageInterval);
}

/// <summary>
/// Parsed PTP ANNOUNCE message body, laid out in wire field order.
/// </summary>
public sealed record PtpAnnounce
{
    public required PtpHeader Header { get; init; }
    public required double OriginTimestamp { get; init; }
    public required short CurrentUtcOffset { get; init; }
    public required byte Priority1 { get; init; }
    public required byte ClockClass { get; init; }
    public required byte ClockAccuracy { get; init; }
    public required ushort OffsetScaledLogVariance { get; init; }
    public required byte Priority2 { get; init; }
    public required byte[] GrandmasterIdentity { get; init; }
    public required ushort StepsRemoved { get; init; }
    public required byte TimeSource { get; init; }
}

public static class Ptp
{
    public const string PrimaryMulticastGroup = "224.0.1.129";
    public const int EventPort = 319;
    public const int GeneralPort = 320;

    public const int HeaderLength = 34;
    public const int AnnounceLength = 64;
    public const int SyncLength = 44;
    public const int DelayRespLength = 54;

    /// <summary>
    /// Seconds(s) + nanoseconds(ns) big-endian timestamp: 48-bit seconds followed by 32-bit ns.
    /// </summary>
    public static double ReadTimestamp(ReadOnlySpan<byte> buffer, int offset)
    {
        // The 48-bit seconds field is split into a 16-bit high part and a 32-bit low part;
        // shifting the high part by 32 rebuilds it. Example: bytes 00 01 00 00 00 02 give (1 <<
        // 32) | 2 = 4294967298 seconds.
        ulong high = BinaryPrimitives.ReadUInt16BigEndian(buffer[offset..]);
        ulong low = BinaryPrimitives.ReadUInt32BigEndian(buffer[(offset + 2)..]);
        uint nanoseconds = BinaryPrimitives.ReadUInt32BigEndian(buffer[(offset + 6)..]);
        // Nanoseconds are added as a fraction of a second, so a double result loses sub-nanosecond
        // precision once seconds grow large. The buffer must hold offset + 10 bytes or the reads
        // throw.
        return ((high << 32) | low) + nanoseconds * 1e-9;
    }

    /// <summary>
    /// Parses the 34-byte common header (spec clause 13.3). Returns null when the buffer is
    /// shorter than the header length.
    /// </summary>
    public static PtpHeader? ParseHeader(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < HeaderLength)
        {
            return null;
        }

        return new PtpHeader
        {
            MessageType = (PtpMessageType)(buffer[0] & 0x0F),
            Version = buffer[1] & 0x0F,
            MessageLength = BinaryPrimitives.ReadUInt16BigEndian(buffer[2..]),
            Domain = buffer[4],
            Flags = BinaryPrimitives.ReadUInt16BigEndian(buffer[6..]),
            CorrectionNanoseconds = BinaryPrimitives.ReadInt64BigEndian(buffer[8..]) / 65536.0,
            SourceClockIdentity = buffer[20..28].ToArray(),
            SourcePortNumber = BinaryPrimitives.ReadUInt16BigEndian(buffer[28..]),
            SequenceId = BinaryPrimitives.ReadUInt16BigEndian(buffer[30..]),
            LogMessageInterval = (sbyte)buffer[33],
        };
    }

    /// <summary>
    /// Parses one ANNOUNCE datagram (header plus the 30-byte announce body). The header is
    /// supplied by the caller and is not re-parsed.
    /// Returns null when the buffer is shorter than the announce length.
    /// </summary>
    public static PtpAnnounce? ParseAnnounce(PtpHeader header, ReadOnlySpan<byte> buffer)
    {
        // The length check covers every fixed offset read below, the last being timeSource at byte
        // 63.
        if (buffer.Length < AnnounceLength)
        {
            return null;
        }

        return new PtpAnnounce
        {
            Header = header,
            OriginTimestamp = ReadTimestamp(buffer, HeaderLength),
            CurrentUtcOffset = BinaryPrimitives.ReadInt16BigEndian(buffer[SyncLength..]),
            Priority1 = buffer[47],
            ClockClass = buffer[48],
            ClockAccuracy = buffer[49],
            OffsetScaledLogVariance = BinaryPrimitives.ReadUInt16BigEndian(buffer[50..]),
            Priority2 = buffer[52],
            GrandmasterIdentity = buffer[53..61].ToArray(),
            StepsRemoved = BinaryPrimitives.ReadUInt16BigEndian(buffer[61..]),
            TimeSource = buffer[63],
        };
    }

    /// <summary>
    /// Builds a 44-byte DELAY_REQ datagram: the 34-byte common header (version 2, domain, the
    /// given clock identity) followed by a zeroed 10-byte originTimestamp.
    /// </summary>
    public static byte[] BuildDelayRequest(byte domain, byte[] clockIdentity, ushort sequenceId)
    {
        // A DELAY_REQ has the same 44-byte size as a SYNC, so SyncLength sets both the buffer size
        // and the messageLength written below.
        var datagram = new byte[SyncLength];
        // Fields not set here, including flags, correction and originTimestamp, stay zero from the
        // array allocation.
        datagram[0] = 1;                                                        // messageType DELAY_REQ
        datagram[1] = 2;                                                        // PTPv2
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(2), SyncLength);  // messageLength
        datagram[4] = domain;
        // clockIdentity must be exactly 8 bytes to fill bytes 20 to 27; a longer array throws
        // because it overruns into the port number.
        clockIdentity.CopyTo(datagram, 20);                                     // clockIdentity
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(28), 1);          // sourcePortId = port 1
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(30), sequenceId);
        datagram[32] = 1;                                                       // controlField (DELAY_REQ)
        // 0x7F is the value written for logMessageInterval in a DELAY_REQ rather than a real
        // interval.
        datagram[33] = 0x7F;                                                    // logMessageInterval
        return datagram;
    }

    /// <summary>
    /// Each byte becomes two lowercase hex digits joined by colons; an empty array gives an empty
    /// string.
    /// </summary>
    public static string FormatIdentity(byte[] identity) =>
        string.Join(':', identity.Select(b => b.ToString("x2")));

    /// <summary>
    /// clockClass (spec table 5): how the grandmaster's clock is traceable/degraded.
    /// </summary>
    public static string DescribeClockClass(byte value) => value switch
    {
        6 => "6 - Locked to a primary reference (GPS)",
        7 => "7 - Holdover, was locked to a primary reference",
        13 => "13 - Locked to an application-specific reference",
        14 => "14 - Holdover, application-specific reference",
        52 => "52 - Degraded holdover, downgraded from class 7",
        58 => "58 - Degraded holdover, downgraded from class 14",
        187 => "187 - Degraded, must not be grandmaster",
        193 => "193 - Degraded, must not be grandmaster",
        248 => "248 - Default, not locked to any reference",
        255 => "255 - Slave only",
        _ => $"{value} - Reserved or profile specific",
    };

    /// <summary>
    /// clockAccuracy (spec table 6): the grandmaster's estimated accuracy.
    /// </summary>
    public static string DescribeClockAccuracy(byte value) => value switch
    {
        0x20 => "0x20 - within 25 ns",
        0x21 => "0x21 - within 100 ns",
        0x22 => "0x22 - within 250 ns",
        0x23 => "0x23 - within 1 us",
        0x24 => "0x24 - within 2.5 us",
        0x25 => "0x25 - within 10 us",
        0x26 => "0x26 - within 25 us",
        0x27 => "0x27 - within 100 us",
        0x28 => "0x28 - within 250 us",
        0x29 => "0x29 - within 1 ms",
        0x2A => "0x2A - within 2.5 ms",
        0x2B => "0x2B - within 10 ms",
        0x2C => "0x2C - within 25 ms",
        0x2D => "0x2D - within 100 ms",
        0x2E => "0x2E - within 250 ms",
        0x2F => "0x2F - within 1 s",
        0x30 => "0x30 - within 10 s",
        0x31 => "0x31 - worse than 10 s",
        0xFE => "0xFE - unknown",
        _ => $"0x{value:X2} - reserved",
    };

    /// <summary>
    /// timeSource (spec table 7): the grandmaster's time source.
    /// </summary>
    public static string DescribeTimeSource(byte value) => value switch
    {
        0x10 => "0x10 - Atomic clock",
        0x20 => "0x20 - GPS",
        0x30 => "0x30 - Terrestrial radio",
        0x40 => "0x40 - PTP",
        0x50 => "0x50 - NTP",
        0x60 => "0x60 - Hand set",
        0x90 => "0x90 - Other",
        0xA0 => "0xA0 - Internal oscillator",
        _ => $"0x{value:X2} - reserved",
    };
}
