// Stand-in for the PTP grandmaster device that PTPCheck checks; not part of the product. It plays a
// GPS-locked grandmaster on this machine's loopback: Announce, two-step Sync and Follow_Up, Delay_Resp
// and an SNTP service, with every timestamp taken from this machine's clock. Run it as root (ports
// below 1024). Options: --domain N, --degraded, --utc-offset N, --one-step, --no-ntp,
// --clock-offset N (its clock N seconds ahead of this machine's, which the program's measurements must see).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

byte domain = 0;
bool degraded = false, oneStep = false, ntp = true;
short utcOffset = 37;
double clockOffset = 0;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--domain": domain = byte.Parse(args[++i]); break;
        case "--degraded": degraded = true; break;
        case "--utc-offset": utcOffset = short.Parse(args[++i]); break;
        case "--one-step": oneStep = true; break;
        case "--no-ntp": ntp = false; break;
        case "--clock-offset": clockOffset = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

IPAddress loopback = IPAddress.Loopback;
IPEndPoint eventGroup = new(IPAddress.Parse("224.0.1.129"), 319);
IPEndPoint generalGroup = new(eventGroup.Address, 320);
byte[] identity = [0x02, 0x00, 0x5E, 0xFF, 0xFE, 0x00, 0x15, 0x88];
DateTime unixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
Socket eventSocket = Open(319), generalSocket = Open(320);

if (ntp)
{
    Socket ntpSocket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    ntpSocket.Bind(new IPEndPoint(loopback, 123));
    new Thread(() => ServeNtp(ntpSocket)) { IsBackground = true }.Start();
}
new Thread(AnswerDelayRequests) { IsBackground = true }.Start();
Console.WriteLine(
    $"Grandmaster stand-in on 127.0.0.1, domain {domain}, UTC offset {utcOffset} s, clock {clockOffset:+0.###;-0.###;0} s, "
    + $"{(degraded ? "degraded" : "GPS-locked")}, {(oneStep ? "one-step" : "two-step")}, NTP {(ntp ? "on" : "off")}. Ctrl+C ends it.");

ushort syncSequence = 0, announceSequence = 0;
for (int tick = 0; ; tick++)
{
    if (tick % 2 == 0)
    {
        SendAnnounce();
    }
    ushort sequence = syncSequence++;
    byte[] sync = Message(0x0, 44, (ushort)(oneStep ? 0 : 0x0200), sequence, 0, 0);
    double origin = PtpNow();
    WriteTimestamp(sync, 34, origin);
    eventSocket.SendTo(sync, eventGroup);
    if (!oneStep)
    {
        byte[] followUp = Message(0x8, 44, 0, sequence, 2, 0);
        WriteTimestamp(followUp, 34, origin);
        generalSocket.SendTo(followUp, generalGroup);
    }
    Thread.Sleep(1000);
}

void SendAnnounce()
{
    // currentUtcOffsetValid 0x04, ptpTimescale 0x08, timeTraceable 0x10, frequencyTraceable 0x20.
    byte[] announce = Message(0xB, 64, (ushort)(degraded ? 0x08 : 0x3C), announceSequence++, 5, 1);
    WriteTimestamp(announce, 34, PtpNow());
    announce[44] = (byte)(utcOffset >> 8);
    announce[45] = (byte)utcOffset;
    announce[47] = 128;                        // priority1
    announce[48] = (byte)(degraded ? 248 : 6); // clockClass
    announce[49] = (byte)(degraded ? 0xFE : 0x25);
    announce[50] = 0xFF;                       // offsetScaledLogVariance: not computed
    announce[51] = 0xFF;
    announce[52] = 128;                        // priority2
    identity.CopyTo(announce, 53);             // grandmasterIdentity; stepsRemoved stays 0
    announce[63] = 0x20;                       // timeSource GPS
    generalSocket.SendTo(announce, generalGroup);
}

void AnswerDelayRequests()
{
    byte[] buffer = new byte[1500];
    while (true)
    {
        int length = eventSocket.Receive(buffer);
        double received = PtpNow();
        // Only Delay_Reqs of this domain; the stand-in's own Syncs come back here too.
        if (length < 44 || (buffer[0] & 0x0F) != 0x1 || buffer[4] != domain)
        {
            continue;
        }
        byte[] response = Message(0x9, 54, 0, (ushort)((buffer[30] << 8) | buffer[31]), 3, 0);
        WriteTimestamp(response, 34, received);
        Array.Copy(buffer, 20, response, 44, 10); // requestingPortIdentity
        generalSocket.SendTo(response, generalGroup);
    }
}

void ServeNtp(Socket socket)
{
    byte[] request = new byte[48];
    while (true)
    {
        EndPoint client = new IPEndPoint(IPAddress.Any, 0);
        int length = socket.ReceiveFrom(request, ref client);
        double received = UnixNow();
        if (length < 48 || (request[0] & 0x07) != 3)
        {
            continue;
        }
        byte[] reply = new byte[48];
        reply[0] = 0x1C; // leap indicator 0, version 3, mode 4 (server)
        reply[1] = 1;    // stratum 1
        Encoding.ASCII.GetBytes("GPS").CopyTo(reply, 12); // reference identifier
        Array.Copy(request, 40, reply, 24, 8); // originate = the client's transmit timestamp
        WriteNtpTimestamp(reply, 16, received);
        WriteNtpTimestamp(reply, 32, received);
        WriteNtpTimestamp(reply, 40, UnixNow());
        socket.SendTo(reply, client);
    }
}

Socket Open(int port)
{
    Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    socket.Bind(new IPEndPoint(IPAddress.Any, port));
    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(eventGroup.Address, loopback));
    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, loopback.GetAddressBytes());
    return socket;
}

// The 34-byte common header: version 2, this domain, this clock identity, port 1.
byte[] Message(int type, int length, ushort flags, ushort sequence, byte control, sbyte logInterval)
{
    byte[] message = new byte[length];
    message[0] = (byte)type;
    message[1] = 2;
    message[2] = (byte)(length >> 8);
    message[3] = (byte)length;
    message[4] = domain;
    message[6] = (byte)(flags >> 8);
    message[7] = (byte)flags;
    identity.CopyTo(message, 20);
    message[29] = 1;
    message[30] = (byte)(sequence >> 8);
    message[31] = (byte)sequence;
    message[32] = control;
    message[33] = (byte)logInterval;
    return message;
}

double UnixNow() => (DateTime.UtcNow - unixEpoch).TotalSeconds + clockOffset;

// PTP time is TAI: the stand-in's UTC plus the offset the grandmaster applies.
double PtpNow() => UnixNow() + utcOffset;

// 48-bit seconds, then 32-bit nanoseconds, big-endian.
void WriteTimestamp(byte[] buffer, int offset, double time)
{
    ulong seconds = (ulong)Math.Floor(time);
    uint nanoseconds = Math.Min((uint)Math.Round((time - seconds) * 1e9), 999_999_999u);
    for (int i = 0; i < 6; i++)
    {
        buffer[offset + i] = (byte)(seconds >> (8 * (5 - i)));
    }
    WriteUInt32(buffer, offset + 6, nanoseconds);
}

// 32-bit seconds since 1900, then a 32-bit binary fraction.
void WriteNtpTimestamp(byte[] buffer, int offset, double unixTime)
{
    double time = unixTime + 2208988800;
    double seconds = Math.Floor(time);
    WriteUInt32(buffer, offset, (uint)seconds);
    WriteUInt32(buffer, offset + 4, (uint)Math.Min((time - seconds) * 4294967296.0, uint.MaxValue));
}

void WriteUInt32(byte[] buffer, int offset, uint value)
{
    for (int i = 0; i < 4; i++)
    {
        buffer[offset + i] = (byte)(value >> (8 * (3 - i)));
    }
}
