namespace PTPCheck;

/// <summary>
/// One SNTP measurement against the grandmaster's NTP service. OffsetSeconds is the usual NTP
/// offset: server time minus this PC's time, so positive when this PC is behind the server.
/// </summary>
public sealed record SntpSample(double OffsetSeconds);
