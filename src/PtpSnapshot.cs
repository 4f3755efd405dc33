using System.Net;

namespace PTPCheck;

/// <summary>Everything the UI needs in one immutable package.</summary>
public sealed record PtpSnapshot
{
    public PtpAnnounce? Announce { get; init; }
    public IPAddress?  Source   { get; init; }

    // Message counters
    public int AnnounceCount      { get; init; }
    public int SyncCount          { get; init; }
    public int FollowUpCount      { get; init; }
    public int DelayResponseCount { get; init; }
    public int DelayRequestCount  { get; init; }

    // Measured from message arrival intervals, not advertised fields
    public double? MeasuredAnnounceInterval { get; init; }
    /// <summary>
    /// Seconds between successive arrivals, so it can differ from the advertised interval.
    /// </summary>
    public double? MeasuredSyncInterval     { get; init; }

    /// <summary>logMessageInterval from the most recent Sync header (informational).</summary>
    public double? AdvertisedSyncInterval { get; init; }

    /// <summary>
    /// Null until at least one delay request/response pair has completed.
    /// </summary>
    public double? MeanPathDelaySeconds   { get; init; }
    /// <summary>
    /// Positive when the local clock is ahead of the master, per the usual PTP convention; null
    /// until a full Sync/Follow_Up and delay exchange has been seen.
    /// </summary>
    public double? OffsetFromMasterSeconds { get; init; }
    public double? PtpTimeTaiSeconds      { get; init; }

    /// <summary>Measured difference between TAI and UTC in seconds; null if not available.</summary>
    public double? MeasuredTaiMinusUtc    { get; init; }

    // SNTP
    public SntpSample? Sntp        { get; init; }
    /// <summary>
    /// Lets the UI tell a failed SNTP query apart from one not yet tried, since Sntp is null in
    /// both cases.
    /// </summary>
    public bool        SntpAttempted { get; init; }

    // Status
    public string?  Error      { get; init; }
    public DateTime StartedUtc { get; init; }
}
