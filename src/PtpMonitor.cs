using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PTPCheck;

/// <summary>
/// Listens to one grandmaster in one domain and measures what the client side sees of it: the
/// announced dataset, message timing, the Delay_Req/Delay_Resp exchange and an SNTP cross-check.
/// Receiving runs on background threads; Snapshot hands the UI thread an immutable copy.
/// </summary>
public sealed class PtpMonitor : IDisposable
{
    /// <summary>
    /// A Sync, Follow_Up or Delay_Req still without its partner after this many seconds never gets
    /// one, and is dropped.
    /// </summary>
    private const double PendingTimeoutSeconds = 4;
    private const int SntpPort = 123;
    private const int SntpPeriodMilliseconds = 5000;
    private const int SntpTimeoutMilliseconds = 1000;
    /// <summary>Seconds from the NTP epoch (1900-01-01) to the Unix epoch (1970-01-01).</summary>
    private const double NtpToUnixSeconds = 2208988800;

    private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly IPAddress MulticastGroup = IPAddress.Parse(Ptp.PrimaryMulticastGroup);

    private readonly IPAddress _grandmaster;
    private readonly IPAddress? _localInterface;
    private readonly byte _domain;
    /// <summary>The monitor's own clock identity, sent in its Delay_Reqs and looked for in Delay_Resps.</summary>
    private readonly byte[] _clockIdentity = Guid.NewGuid().ToByteArray().Take(8).ToArray();
    private readonly object _gate = new();
    private readonly ManualResetEvent _stopping = new(false);
    // Keyed by sequenceId. Syncs hold t2 until their Follow_Up, Follow_Ups hold t1 until their
    // Sync (the two arrive on different ports, in either order), Delay_Reqs hold t3.
    private readonly Dictionary<ushort, PendingEntry> _pendingSyncs = new();
    private readonly Dictionary<ushort, PendingEntry> _pendingFollowUps = new();
    private readonly Dictionary<ushort, PendingEntry> _pendingDelayRequests = new();
    private Socket? _eventSocket;
    private Socket? _generalSocket;
    private PtpSnapshot _state = new();
    private double? _lastAnnounceAt;
    private double? _lastSyncAt;
    private double? _t1;
    private double? _t2;
    private ushort _delaySequence;

    public PtpMonitor(IPAddress grandmaster, IPAddress? localInterface, byte domain)
    {
        _grandmaster = grandmaster;
        _localInterface = localInterface;
        _domain = domain;
    }

    public bool IsRunning { get; private set; }

    /// <summary>
    /// The local IPv4 address this machine uses to reach the grandmaster, or null where there is
    /// no route. Connecting a UDP socket only picks the route; nothing is sent.
    /// </summary>
    public static IPAddress? ResolveLocalInterface(IPAddress grandmaster)
    {
        try
        {
            using Socket probe = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(grandmaster, Ptp.GeneralPort);
            return ((IPEndPoint)probe.LocalEndPoint!).Address;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    public void Start()
    {
        _eventSocket = this.Open(Ptp.EventPort);
        _generalSocket = this.Open(Ptp.GeneralPort);
        _state = new PtpSnapshot { StartedUtc = DateTime.UtcNow };
        this.IsRunning = true;
        Run(() => this.Receive(_eventSocket));
        Run(() => this.Receive(_generalSocket));
        Run(this.QuerySntp);
    }

    /// <summary>Closes the sockets, which ends the receiving threads; the SNTP thread ends at its next wait.</summary>
    public void Stop()
    {
        this.IsRunning = false;
        _stopping.Set();
        _eventSocket?.Close();
        _generalSocket?.Close();
    }

    public void Dispose() => this.Stop();

    public PtpSnapshot Snapshot()
    {
        lock (_gate)
        {
            // The PTP time at arrival (t1 plus the path delay) minus the UTC that the unit's own
            // NTP gives for that moment (t2 corrected by the SNTP offset).
            return _state with { MeasuredTaiMinusUtc = _t1 + _state.MeanPathDelaySeconds - (_t2 + _state.Sntp?.OffsetSeconds) };
        }
    }

    private static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

    private static double Now() => (DateTime.UtcNow - UnixEpoch).TotalSeconds;

    private Socket Open(int port)
    {
        Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Address reuse before binding lets another listener on this machine share the port.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, port));
        socket.SetSocketOption(
            SocketOptionLevel.IP,
            SocketOptionName.AddMembership,
            new MulticastOption(MulticastGroup, _localInterface ?? IPAddress.Any));
        if (_localInterface is not null)
        {
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, _localInterface.GetAddressBytes());
        }
        return socket;
    }

    private void Receive(Socket socket)
    {
        byte[] buffer = new byte[1500];
        try
        {
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref from);
                double now = Now();
                IPAddress source = ((IPEndPoint)from).Address;
                if (source.Equals(_grandmaster))
                {
                    this.Handle(buffer.AsSpan(0, length), source, now);
                }
            }
        }
        catch (Exception exception)
        {
            // Closing the socket in Stop ends the loop through an exception, which is no failure.
            if (this.IsRunning)
            {
                this.Fail(exception);
            }
        }
    }

    private void Handle(ReadOnlySpan<byte> datagram, IPAddress source, double now)
    {
        PtpHeader? header = Ptp.ParseHeader(datagram);
        if (header is null || header.Domain != _domain)
        {
            return;
        }

        double correction = header.CorrectionNanoseconds * 1e-9;
        ushort sequenceId = header.SequenceId;
        lock (_gate)
        {
            _state = _state with { Source = source };
            switch (header.MessageType)
            {
                case PtpMessageType.Announce when Ptp.ParseAnnounce(header, datagram) is { } announce:
                    _state = _state with
                    {
                        Announce = announce,
                        AnnounceCount = _state.AnnounceCount + 1,
                        MeasuredAnnounceInterval = now - _lastAnnounceAt ?? _state.MeasuredAnnounceInterval,
                    };
                    _lastAnnounceAt = now;
                    break;
                case PtpMessageType.Sync when datagram.Length >= Ptp.SyncLength:
                    _state = _state with
                    {
                        SyncCount = _state.SyncCount + 1,
                        MeasuredSyncInterval = now - _lastSyncAt ?? _state.MeasuredSyncInterval,
                        AdvertisedSyncInterval = header.MessageIntervalSeconds,
                    };
                    _lastSyncAt = now;
                    if (!header.TwoStep)
                    {
                        this.Pair(now, Ptp.ReadTimestamp(datagram, Ptp.HeaderLength) + correction);
                    }
                    else if (Take(_pendingFollowUps, sequenceId) is { } followUp)
                    {
                        this.Pair(now, followUp.Value);
                    }
                    else
                    {
                        Remember(_pendingSyncs, sequenceId, now, now);
                    }
                    this.SendDelayRequest();
                    break;
                case PtpMessageType.FollowUp when datagram.Length >= Ptp.SyncLength:
                    _state = _state with { FollowUpCount = _state.FollowUpCount + 1 };
                    double t1 = Ptp.ReadTimestamp(datagram, Ptp.HeaderLength) + correction;
                    if (Take(_pendingSyncs, sequenceId) is { } sync)
                    {
                        this.Pair(sync.Value, t1);
                    }
                    else
                    {
                        Remember(_pendingFollowUps, sequenceId, t1, now);
                    }
                    break;
                // requestingPortIdentity starts at byte 44 with the requester's clock identity.
                case PtpMessageType.DelayResp when datagram.Length >= Ptp.DelayRespLength
                                                   && datagram.Slice(44, 8).SequenceEqual(_clockIdentity)
                                                   && Take(_pendingDelayRequests, sequenceId) is { } request:
                    _state = _state with { DelayResponseCount = _state.DelayResponseCount + 1 };
                    double t4 = Ptp.ReadTimestamp(datagram, Ptp.HeaderLength);
                    if (_t1 is { } t1Sync && _t2 is { } t2Sync)
                    {
                        double masterToSlave = t2Sync - t1Sync;
                        double slaveToMaster = t4 - request.Value;
                        // PTP time is TAI and this PC keeps UTC, so the announced offset is added
                        // back: positive when this PC is ahead.
                        _state = _state with
                        {
                            MeanPathDelaySeconds = (masterToSlave + slaveToMaster) / 2,
                            OffsetFromMasterSeconds = (masterToSlave - slaveToMaster) / 2 + _state.Announce?.CurrentUtcOffset,
                        };
                    }
                    break;
            }
        }
    }

    /// <summary>A Sync's local receive time t2 with its grandmaster origin time t1.</summary>
    private void Pair(double t2, double t1)
    {
        _t1 = t1;
        _t2 = t2;
        _state = _state with { PtpTimeTaiSeconds = t1 };
    }

    /// <summary>Sends one Delay_Req; t3 is taken just before the send. Called under the lock.</summary>
    private void SendDelayRequest()
    {
        ushort sequenceId = ++_delaySequence;
        byte[] request = Ptp.BuildDelayRequest(_domain, _clockIdentity, sequenceId);
        double now = Now();
        Remember(_pendingDelayRequests, sequenceId, now, now);
        _state = _state with { DelayRequestCount = _state.DelayRequestCount + 1 };
        try
        {
            _eventSocket!.SendTo(request, new IPEndPoint(MulticastGroup, Ptp.EventPort));
        }
        catch (Exception exception) when (this.IsRunning)
        {
            this.Fail(exception);
        }
    }

    private void QuerySntp()
    {
        do
        {
            SntpSample? sample = this.QuerySntpOnce();
            lock (_gate)
            {
                _state = _state with { Sntp = sample, SntpAttempted = true };
            }
        }
        while (!_stopping.WaitOne(SntpPeriodMilliseconds));
    }

    /// <summary>One SNTP exchange with the grandmaster; null when no reply comes in time.</summary>
    private SntpSample? QuerySntpOnce()
    {
        byte[] request = new byte[48];
        request[0] = 0x1B; // leap indicator 0, version 3, mode 3 (client)
        try
        {
            using UdpClient client = new();
            client.Client.ReceiveTimeout = SntpTimeoutMilliseconds;
            client.Connect(_grandmaster, SntpPort);
            double t1 = Now();
            client.Send(request, request.Length);
            IPEndPoint? from = null;
            byte[] reply = client.Receive(ref from);
            double t4 = Now();
            if (reply.Length < 48)
            {
                return null;
            }
            // The server's receive (t2) and transmit (t3) timestamps.
            double t2 = ReadNtpTimestamp(reply, 32);
            double t3 = ReadNtpTimestamp(reply, 40);
            return new SntpSample(((t2 - t1) + (t3 - t4)) / 2);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>32-bit seconds since 1900 and a 32-bit binary fraction, as Unix seconds.</summary>
    private static double ReadNtpTimestamp(byte[] buffer, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset))
        + BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset + 4)) / 4294967296.0
        - NtpToUnixSeconds;

    /// <summary>Records a failure met while receiving or sending.</summary>
    private void Fail(Exception exception)
    {
        lock (_gate)
        {
            _state = _state with { Error = exception.Message };
        }
    }

    /// <summary>Drops the entries that waited too long, then adds this one.</summary>
    private static void Remember(Dictionary<ushort, PendingEntry> pending, ushort sequenceId, double value, double now)
    {
        foreach (ushort stale in pending.Where(p => now - p.Value.InsertedAt > PendingTimeoutSeconds).Select(p => p.Key).ToList())
        {
            pending.Remove(stale);
        }
        pending[sequenceId] = new PendingEntry(value, now);
    }

    private static PendingEntry? Take(Dictionary<ushort, PendingEntry> pending, ushort sequenceId)
    {
        if (!pending.TryGetValue(sequenceId, out PendingEntry entry))
        {
            return null;
        }
        pending.Remove(sequenceId);
        return entry;
    }
}
