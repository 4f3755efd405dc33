using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Xunit;

namespace PTPCheck.Tests;

/// <summary>The jobs of the window, against the grandmaster stand-in on loopback where one is needed.</summary>
public class WindowTests
{
    private const string GrandmasterAddress = "127.0.0.1";

    /// <summary>
    /// Takes the leading number of a field and drops the unit after the first space. The invariant
    /// culture keeps the decimal point the same whatever the machine's locale.
    /// </summary>
    private static double Number(string text) => double.Parse(text.Split(' ')[0], CultureInfo.InvariantCulture);

    [Fact]
    public void Start_OpensTheFieldGridBannersAndInputs()
    {
        using Window window = new();
        // Before Start, 27 labels in the field grid show the placeholder '?'.
        Assert.Equal(27, window.Form.Controls[0].Controls[0].Controls.Cast<Control>().Count(c => c.Text == "?"));
        Assert.Equal("?", window.Field("Measured TAI - UTC").Text);
        Assert.Equal("Not started", window.TaiVerdict.Text);
        Assert.Equal("Announced dataset not yet received", window.DatasetVerdict.Text);
        Assert.Equal(string.Empty, window.Address.Text);
        Assert.Equal(0, window.Domain.Value);
        Assert.Equal("Start", window.StartButton.Text);
    }

    [Theory]
    [InlineData("  ", "Enter the grandmaster hostname or IP address.")]
    [InlineData("no-such-grandmaster.invalid", null)]
    public void Start_IsRefusedWithoutAnAddressThatResolves(string address, string? status)
    {
        using Window window = new();
        // Neither case reaches a monitor: the blank address is caught before any lookup, and the
        // '.invalid' name fails to resolve, so the window stays idle and editable.
        window.Start(address);
        Assert.Equal(Color.Firebrick, window.Status.ForeColor);
        // A name that does not resolve shows the resolver's own message in place of the idle line.
        Assert.Equal(status ?? window.Status.Text, window.Status.Text);
        Assert.DoesNotContain("Idle", window.Status.Text);
        Assert.Null(window.Monitor);
        Assert.Equal("Start", window.StartButton.Text);
        Assert.True(window.Address.Enabled);
    }

    [Fact]
    public void Start_ListensToTheGrandmasterInItsDomain()
    {
        using Window window = new("--domain 3");
        window.Start(GrandmasterAddress, 3);
        Assert.StartsWith("Listening on 127.0.0.1 for PTP domain 3 from 127.0.0.1.", window.Status.Text);
        Assert.Equal("Stop", window.StartButton.Text);
        Assert.False(window.Address.Enabled);
        Assert.False(window.Domain.Enabled);
        window.AssertField("Domain", "3");
        window.AssertField("Source Address", GrandmasterAddress);
    }

    [Fact]
    public void AnotherDomain_IsNotAccepted()
    {
        using Window window = new("--domain 3");
        window.Start(GrandmasterAddress, 0);
        window.Pump(3.5);
        Assert.Equal("Announce 0, Sync 0, Follow_Up 0, Delay_Resp 0", window.Field("Messages Received").Text);
        Assert.Equal("?", window.Field("Source Address").Text);
        Assert.Equal("Waiting for Announce from the grandmaster...", window.TaiVerdict.Text);
    }

    [Theory]
    [InlineData("", "GPS-locked dataset correct", "6 - Locked to a primary reference (GPS)", "Yes")]
    [InlineData("--degraded", "Sync lost, degraded correctly", "248 - Default, not locked to any reference", "No")]
    public void AnnouncedDataset_ShowsTheGrandmastersStateAndVerdict(string options, string verdict, string clockClass, string traceable)
    {
        using Window window = new(options);
        window.Start(GrandmasterAddress);
        Assert.True(window.WaitFor(() => window.DatasetVerdict.Text.StartsWith(verdict)), window.DatasetVerdict.Text);
        bool locked = options.Length == 0;
        Assert.Equal(locked ? Color.ForestGreen : Color.DarkOrange, window.DatasetVerdict.ForeColor);
        window.AssertField("Clock Class", clockClass, locked ? Color.ForestGreen : Color.Firebrick);
        window.AssertField("Time Traceable", traceable, locked ? Color.ForestGreen : Color.Firebrick);
        window.AssertField("Time Source", "0x20 - GPS", Color.ForestGreen);
        window.AssertField("Current UTC Offset", "37 s", Color.ForestGreen);
    }

    [Theory]
    [InlineData("", "Two-step (Follow_Up), E2E Delay_Resp ")]
    [InlineData("--one-step", "One-step, E2E Delay_Resp ")]
    public void MessageTiming_IsMeasuredAgainstTheAdvertisedIntervals(string options, string mechanism)
    {
        using Window window = new(options);
        window.Start(GrandmasterAddress);
        Assert.True(window.WaitFor(() => window.Field("Announce Interval").ForeColor == Color.ForestGreen), window.Field("Announce Interval").Text);
        Assert.EndsWith("(advertised 2 s)", window.Field("Announce Interval").Text);
        window.AssertField("Sync Interval", "1.0", Color.ForestGreen);
        Assert.EndsWith("(advertised 1 s)", window.Field("Sync Interval").Text);
        window.AssertField("Delay Mechanism", mechanism, Color.ForestGreen);
        string[] exchange = window.Field("Delay Mechanism").Text.Substring(mechanism.Length).Split('/');
        // The text after the mechanism holds two counts split by '/'. The first must be nonzero
        // and may trail the second by at most one.
        Assert.True(int.Parse(exchange[0]) > 0 && int.Parse(exchange[0]) >= int.Parse(exchange[1]) - 1, window.Field("Delay Mechanism").Text);
        window.AssertField("PTP Time (TAI)", DateTime.UtcNow.AddSeconds(37).ToString("dd/MM/yyyy"));
    }

    [Fact]
    public void DelayExchange_GivesThePathDelayAndTheOffsetFromMaster()
    {
        // The grandmaster's clock runs 2 s ahead of this PC's: the PC is 2000 ms behind it.
        using Window window = new("--clock-offset 2");
        window.Start(GrandmasterAddress);
        Assert.True(window.WaitFor(() => window.Field("Offset From Master").Text.EndsWith(" ms")), window.Field("Offset From Master").Text);
        Assert.InRange(Number(window.Field("Mean Path Delay").Text), 0, 50_000);
        // Take this PC at time T and a path delay d. t2 - t1 = (T + d) - (T + 39) = -39 + d, and
        // t4 - t3 = (T + 39 + d) - T = 39 + d. The offset is then (-39 - 39) / 2 + 37 = -2 s,
        // about -2000 ms.
        Assert.InRange(Number(window.Field("Offset From Master").Text), -2020, -1980);
    }

    [Theory]
    [InlineData("--clock-offset 2")]
    [InlineData("--no-ntp")]
    public void SntpCrossCheck_AgreesWithPtpOrSaysThereIsNoReply(string options)
    {
        using Window window = new(options);
        window.Start(GrandmasterAddress);
        if (options != "--no-ntp")
        {
            // The unit's clock, 2 s ahead of this PC's, is the UTC reference: the PC's error
            // shows here and cancels out of the measured TAI - UTC.
            Assert.True(window.WaitFor(() => window.Field("SNTP Cross-check").Text.Contains("agrees with PTP")), window.Field("SNTP Cross-check").Text);
            Assert.InRange(Number(window.Field("SNTP Cross-check").Text), -2020, -1980);
            // Measured TAI - UTC is t1 + path delay - (t2 + SNTP offset). With the SNTP offset
            // near +2 s, the clock error cancels: (T + 39) + d - (T + d + 2) = 37.
            Assert.True(window.WaitFor(() => window.TaiVerdict.Text.StartsWith("PASS")), window.TaiVerdict.Text);
            return;
        }
        // Without an SNTP sample, the snapshot's measured TAI - UTC is null, so the field gives
        // the reason and the verdict keeps waiting.
        window.AssertField("Measured TAI - UTC", "No NTP reply from the unit - cannot establish UTC reference");
        Assert.Equal("No NTP reply", window.Field("SNTP Cross-check").Text);
        Assert.True(window.WaitFor(() => window.TaiVerdict.Text == "Measuring TAI offset..."), window.TaiVerdict.Text);
    }

    [Theory]
    [InlineData("", "PASS  -  PTP time is UTC +37s  (+37.0")]
    [InlineData("--utc-offset 36", "FAIL  -  PTP time is UTC +36.0")]
    public void TaiMinusUtc_IsMeasuredAndJudged(string options, string verdict)
    {
        using Window window = new(options);
        window.Start(GrandmasterAddress);
        Assert.True(window.WaitFor(() => window.TaiVerdict.Text.StartsWith(verdict)), window.TaiVerdict.Text);
        Assert.Equal(options.Length == 0 ? Color.ForestGreen : Color.Firebrick, window.TaiVerdict.ForeColor);
        Assert.Equal(window.TaiVerdict.ForeColor, window.Field("Measured TAI - UTC").ForeColor);
        window.AssertField("PTP Time as UTC", DateTime.UtcNow.ToString("dd/MM/yyyy"));
        DateTime tai = DateTime.ParseExact(window.Field("PTP Time (TAI)").Text, "dd/MM/yyyy HH:mm:ss.fff 'TAI'", CultureInfo.InvariantCulture);
        DateTime utc = DateTime.ParseExact(window.Field("PTP Time as UTC").Text, "dd/MM/yyyy HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture);
        Assert.Equal(options.Length == 0 ? 37 : 36, (tai - utc).TotalSeconds);
        Assert.InRange((DateTime.UtcNow - utc).TotalSeconds, 0, 5);
    }

    [Fact]
    public void Stop_EndsTheMonitorAndClosingTheWindowToo()
    {
        using Window window = new("");
        window.Start(GrandmasterAddress);
        window.AssertField("Source Address", GrandmasterAddress);
        PtpMonitor monitor = window.Monitor!;
        window.StartButton.PerformClick();
        Assert.Equal("Stopped.", window.Status.Text);
        Assert.Equal("Start", window.StartButton.Text);
        Assert.True(window.Address.Enabled && window.Domain.Enabled);
        Assert.False(monitor.IsRunning);
        int syncs = monitor.Snapshot().SyncCount;
        window.Pump(2.5);
        Assert.Equal(syncs, monitor.Snapshot().SyncCount);

        // A second click starts a fresh monitor, and closing the form must stop that one too.
        window.StartButton.PerformClick();
        Assert.StartsWith("Listening on", window.Status.Text);
        PtpMonitor second = window.Monitor!;
        Assert.True(window.WaitFor(() => second.Snapshot().SyncCount > 0));
        window.Form.Close();
        Assert.False(second.IsRunning);
    }
}
