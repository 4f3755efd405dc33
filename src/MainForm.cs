/*
 * Builds a fixed-size window that starts and stops a PtpMonitor for one grandmaster and domain,
 * then every half second pulls a PtpSnapshot from it and writes each decoded Announce field and
 * client-side measurement into a label grid. The Fields table drives both the grid layout and the
 * name-keyed label dictionary that Set writes through, so every string passed to Set must match a
 * Field entry exactly. Toggle owns the monitor's lifetime and the polling timer. Refresh colours
 * each value green, red or neutral, and UpdateVerdicts reduces the snapshot to two headlines: the
 * measured TAI-UTC, and whether the announced dataset is a consistent GPS-locked or unsynchronised
 * set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace PTPCheck;

/// <summary>
/// Operator-facing test harness: lets the engineer enter the grandmaster under test and see, field
/// by field, what it is establishing about the network time. The two checks that actually prove the
/// leap-second TAI offset are the Announce clockClass/traceability fields and the measured TAI-UTC.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// TAI minus UTC in whole seconds. The announced Current UTC Offset must equal it exactly, and
    /// the measured TAI - UTC must land within the tolerance below.
    /// </summary>
    private const int ExpectedTaiOffset = 37;
    /// <summary>
    /// Half-width of the accepted band around 37 s: a measured 37.040 passes (error +40.0 ms),
    /// while 37.060 fails.
    /// </summary>
    private const double TaiToleranceSeconds = 0.05;

    private readonly TextBox _grandmasterAddress;
    private readonly NumericUpDown _domain;
    private readonly Button _startButton;
    private readonly Label _status;
    private readonly Label _taiVerdict;
    private readonly Label _datasetVerdict;
    /// <summary>
    /// Value label for each field, keyed by the exact Field string from Fields. Set looks labels up
    /// here, so a name absent from this map is never displayed.
    /// </summary>
    private readonly Dictionary<string, Label> _values = new();
    /// <summary>
    /// The long AutoPopDelay keeps the multi-sentence explanations on screen for 20 s instead of
    /// the default few seconds.
    /// </summary>
    private readonly ToolTip _toolTip = new() { AutoPopDelay = 20000, InitialDelay = 200, ReshowDelay = 100 };
    /// <summary>
    /// This is a WinForms timer, so Tick runs on the UI thread and Refresh can write to labels
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 500 };
    /// <summary>
    /// Null whenever idle. Toggle sets it after building a monitor and clears it on stop or on a
    /// failed start.
    /// </summary>
    private PtpMonitor? _monitor;

    public MainForm()
    {
        this.Text = "PTP Checker - www.timing-vendor.example";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.Font = new Font("Segoe UI", 9F);

        // If the embedded icon resource is absent, the stream is null and the form keeps its
        // default icon.
        using (var icon = typeof(MainForm).Assembly.GetManifestResourceStream("PTPCheck.app.ico"))
        {
            if (icon is not null)
            {
                this.Icon = new Icon(icon);
            }
        }

        _taiVerdict = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = SystemColors.GrayText,
            Text = "Not started",
        };
        _datasetVerdict = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.GrayText,
            Text = "Announced dataset not yet received",
        };
        // Both verdict labels dock Top inside this panel. Controls added later dock first, so
        // _taiVerdict, added second, sits above _datasetVerdict. The 66 px height leaves room for
        // 34 + 26 px plus the 4 px top padding.
        Panel verdictBar = new() { Dock = DockStyle.Top, Height = 66, Padding = new Padding(0, 4, 0, 0) };
        verdictBar.Controls.Add(_datasetVerdict);
        verdictBar.Controls.Add(_taiVerdict);

        // Three columns: a 24 px info glyph, a 190 px field name, and the value taking the rest.
        // With ColumnCount 3, each run of three Add calls fills one row.
        TableLayoutPanel fields = new()
        {
            Dock = DockStyle.Top,
            ColumnCount = 3,
            AutoSize = true,
            Padding = new Padding(12, 8, 12, 8),
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        string? currentSection = null;
        // Fields is walked in order, so its entry order is the on-screen order. A heading is
        // emitted whenever the section name changes, so entries of one section must stay
        // contiguous or the heading repeats.
        foreach ((string section, string field, string tip) in Fields)
        {
            if (section != currentSection)
            {
                currentSection = section;
                Label heading = new()
                {
                    Text = section.ToUpperInvariant(),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8.25F, FontStyle.Bold),
                    ForeColor = Color.RoyalBlue,
                    Margin = new Padding(3, 10, 3, 4),
                };
                // Blank labels pad the first and third cells, so the heading lands in the name
                // column and the next field starts on a fresh row.
                fields.Controls.Add(new Label { AutoSize = true, Text = string.Empty });
                fields.Controls.Add(heading);
                fields.Controls.Add(new Label { AutoSize = true, Text = string.Empty });
            }

            Label info = new()
            {
                Text = "ⓘ",
                AutoSize = true,
                ForeColor = Color.RoyalBlue,
                Cursor = Cursors.Help,
                Margin = new Padding(3, 4, 0, 4),
            };
            Label name = new() { Text = field + ":", AutoSize = true, Margin = new Padding(3, 4, 3, 4) };
            Label value = new() { Text = "?", AutoSize = true, Margin = new Padding(3, 4, 3, 4) };
            // The tip is attached to both the glyph and the name, so hovering over either shows
            // it; the value label gets none.
            _toolTip.SetToolTip(info, tip);
            _toolTip.SetToolTip(name, tip);
            _values[field] = value;
            fields.Controls.Add(info);
            fields.Controls.Add(name);
            fields.Controls.Add(value);
        }

        // The grid docks Top inside a scrolling Fill panel. It keeps its preferred height, and the
        // panel scrolls when the window is shorter.
        Panel fieldHost = new() { Dock = DockStyle.Fill, AutoScroll = true };
        fieldHost.Controls.Add(fields);

        Label targetLabel = new() { Text = "Grandmaster (Hostname or IP Address)", AutoSize = true, Location = new Point(12, 10) };
        _grandmasterAddress = new TextBox { Location = new Point(15, 32), Width = 200 };
        Label domainLabel = new() { Text = "Domain", AutoSize = true, Location = new Point(232, 14) };
        Label domainInfo = new()
        {
            Text = "ⓘ",
            AutoSize = true,
            ForeColor = Color.RoyalBlue,
            Cursor = Cursors.Help,
            Location = new Point(280, 13),
        };
        // 0-127 is the whole range this control accepts, and it always fits the byte cast used
        // when the monitor starts.
        _domain = new NumericUpDown { Location = new Point(232, 32), Width = 60, Minimum = 0, Maximum = 127, Value = 0 };
        _toolTip.SetToolTip(
            domainInfo,
            "One network can carry several completely separate PTP timing systems at the same time, and the domain number is what "
            + "keeps them apart. A clock only listens to grandmasters in its own domain and ignores all the others.\r\n\r\n"
            + "Domain 0 is the default and is what most equipment uses. Leave it at 0 unless the grandmaster has been configured "
            + "for a different domain - if the number here does not match the grandmaster, no messages will be shown at all.");
        // The label and the spinner reuse the glyph's text, so all three show the same domain
        // explanation.
        _toolTip.SetToolTip(domainLabel, _toolTip.GetToolTip(domainInfo));
        _toolTip.SetToolTip(_domain, _toolTip.GetToolTip(domainInfo));
        _startButton = new Button { Text = "Start", Location = new Point(320, 30), Size = new Size(130, 28) };
        _status = new Label
        {
            AutoSize = false,
            Location = new Point(12, 66),
            Size = new Size(500, 34),
            ForeColor = SystemColors.ControlText,
            Text = "Idle. Press Start to listen for PTP multicast on 224.0.1.129.",
        };
        // Controls in this bottom panel are placed at absolute positions rather than by a layout
        // panel.
        Panel toolbar = new() { Dock = DockStyle.Bottom, Height = 108 };
        toolbar.Controls.AddRange([targetLabel, _grandmasterAddress, domainLabel, domainInfo, _domain, _startButton, _status]);

        // Pressing Enter in the address box triggers Toggle, so it starts or stops exactly as the
        // button does.
        this.AcceptButton = _startButton;
        _startButton.Click += (_, _) => this.Toggle();
        // When idle, _monitor is null, Snapshot is not called, and Refresh returns at once on the
        // null.
        _refresh.Tick += (_, _) => this.Refresh(_monitor?.Snapshot());
        // Closing the window disposes the monitor if one exists.
        this.FormClosing += (_, _) => _monitor?.Dispose();

        // verdictBar, added last, takes the top edge first; toolbar then takes the bottom, and
        // fieldHost fills what remains between them.
        this.Controls.Add(fieldHost);
        this.Controls.Add(toolbar);
        this.Controls.Add(verdictBar);

        // The client area (27 fields) is taller than a typical laptop display at 100% scaling,
        // so size to what fits and let the field grid scroll instead of growing off-screen.
        int wanted = verdictBar.Height + fields.PreferredSize.Height + toolbar.Height + 8;
        // Uses the working-area height minus 80 px, or 900 when there is no primary screen.
        // Example: a 1040 px working area gives 960, so a 1100 px layout is capped at 960 and the
        // grid scrolls.
        int usable = Screen.PrimaryScreen?.WorkingArea.Height - 80 ?? 900;
        this.ClientSize = new Size(540, Math.Min(wanted, usable));
    }

    private void Toggle()
    {
        // A running monitor means this press stops it. The monitor is stopped and dropped, polling
        // ends, and the inputs are unlocked for the next target.
        if (_monitor is { IsRunning: true })
        {
            _monitor.Stop();
            _monitor = null;
            _refresh.Stop();
            _startButton.Text = "Start";
            _grandmasterAddress.Enabled = true;
            _domain.Enabled = true;
            _status.Text = "Stopped.";
            return;
        }

        // Input that is only whitespace counts as empty and is rejected before any DNS lookup.
        string address = _grandmasterAddress.Text.Trim();
        if (address.Length == 0)
        {
            _status.ForeColor = Color.Firebrick;
            _status.Text = "Enter the grandmaster hostname or IP address.";
            return;
        }

        try
        {
            // Takes the first IPv4 result. An unresolvable name throws from Dns, and a result with
            // no IPv4 address throws from First; both land in the catch, which shows the exception
            // message.
            IPAddress grandmaster = Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            // The local interface is resolved from the grandmaster address before the monitor is
            // built, and the same value appears in the status text.
            IPAddress? localInterface = PtpMonitor.ResolveLocalInterface(grandmaster);
            _monitor = new PtpMonitor(grandmaster, localInterface, (byte)_domain.Value);
            _monitor.Start();
            // Polling starts only after Start returns, so a failed start never leaves the timer
            // running. The inputs are locked so the displayed target matches the running monitor.
            _refresh.Start();
            _startButton.Text = "Stop";
            _grandmasterAddress.Enabled = false;
            _domain.Enabled = false;
            _status.ForeColor = SystemColors.ControlText;
            _status.Text =
                $"Listening on {localInterface} for PTP domain {(byte)_domain.Value} "
                + $"from {grandmaster}. Announce arrives every 2 s.";
        }
        catch (Exception exception)
        {
            // Disposes whatever monitor exists, including one that was built but failed in Start.
            // The field is then cleared so the next press starts from scratch.
            _monitor?.Dispose();
            _monitor = null;
            _status.ForeColor = Color.Firebrick;
            _status.Text = exception.Message;
        }
    }

    /// <summary>
    /// Copies one snapshot into the value labels. Announce-derived rows are written only once an
    /// Announce exists. Rows whose data is missing are left as they are, so they keep "?" or their
    /// last value rather than being cleared.
    /// </summary>
    private void Refresh(PtpSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return;
        }
        PtpAnnounce? a = snapshot.Announce;
        this.Set("Source Address", snapshot.Source?.ToString() ?? "?", null);
        if (a is not null)
        {
            PtpHeader header = a.Header;
            this.Set("Grandmaster Identity", Ptp.FormatIdentity(a.GrandmasterIdentity), null);
            this.Set("Domain", header.Domain.ToString(), null);
            // The third argument sets the colour: true is green, false is red, null is neutral.
            // Version 2 is the only passing value.
            this.Set("PTP Version", $"{header.Version} - IEEE 1588-2008", header.Version == 2);
            // Zero passes, meaning the announcer is itself the grandmaster; any boundary clock in
            // between turns the row red.
            this.Set("Steps Removed", a.StepsRemoved.ToString(), a.StepsRemoved == 0);
            this.Set("Priority 1", a.Priority1.ToString(), null);
            this.Set("Priority 2", a.Priority2.ToString(), null);
            this.Set("Clock Class", Ptp.DescribeClockClass(a.ClockClass), a.ClockClass == 6);
            // Passes only when the accuracy byte equals ExpectedTaiOffset, that is 37 or 0x25.
            // This is the within-10-microseconds value that the tip and the synced verdict
            // describe.
            this.Set("Clock Accuracy", Ptp.DescribeClockAccuracy(a.ClockAccuracy), a.ClockAccuracy == ExpectedTaiOffset);
            this.Set(
                "Offset Scaled Log Variance",
                $"0x{a.OffsetScaledLogVariance:X4}" + (a.OffsetScaledLogVariance == 0xFFFF ? " - not computed" : string.Empty));
            this.Set("Time Source", Ptp.DescribeTimeSource(a.TimeSource), a.TimeSource == 0x20);
            this.Set("Current UTC Offset", $"{a.CurrentUtcOffset} s", a.CurrentUtcOffset == ExpectedTaiOffset);
            this.Set("UTC Offset Valid", YesNo(header.CurrentUtcOffsetValid), header.CurrentUtcOffsetValid);
            this.Set("PTP Timescale", YesNo(header.PtpTimescale), header.PtpTimescale);
            this.Set("Time Traceable", YesNo(header.TimeTraceable), header.TimeTraceable);
            this.Set("Frequency Traceable", YesNo(header.FrequencyTraceable), header.FrequencyTraceable);
            // leap61 is tested first, so if both flags were set the row reports an insertion.
            this.Set(
                "Leap Second Pending",
                header.Leap61 ? "leap61 - a second will be inserted" : header.Leap59 ? "leap59 - a second will be deleted" : "None");
            // Compares the measured interval with the header's advertised one; RateOk gives the
            // tolerance.
            this.Set("Announce Interval", Interval(snapshot.MeasuredAnnounceInterval, header.MessageIntervalSeconds), RateOk(snapshot.MeasuredAnnounceInterval, header.MessageIntervalSeconds));
        }
        // The Sync row waits until an advertised Sync interval is known, whether or not an
        // Announce has arrived.
        if (snapshot.AdvertisedSyncInterval is { } syncInterval)
        {
            this.Set("Sync Interval", Interval(snapshot.MeasuredSyncInterval, syncInterval), RateOk(snapshot.MeasuredSyncInterval, syncInterval));
        }
        // Any Follow_Up seen marks the grandmaster as two-step. The colour stays neutral until a
        // Delay_Req has been sent, then turns green once at least one Delay_Resp has come back;
        // for example, 3/5 is green and 0/5 is red.
        this.Set(
            "Delay Mechanism",
            (snapshot.FollowUpCount > 0 ? "Two-step (Follow_Up)" : "One-step") + ", E2E Delay_Resp "
                                                                               + $"{snapshot.DelayResponseCount}/{snapshot.DelayRequestCount}",
            snapshot.DelayRequestCount > 0 ? snapshot.DelayResponseCount > 0 : null);
        this.Set(
            "Messages Received",
            $"Announce {snapshot.AnnounceCount}, Sync {snapshot.SyncCount}, "
            + $"Follow_Up {snapshot.FollowUpCount}, Delay_Resp {snapshot.DelayResponseCount}");
        // Needs both a timestamp and an Announce, because the UTC row subtracts the announced
        // Current UTC Offset.
        if (snapshot.PtpTimeTaiSeconds is { } tai && a is not null)
        {
            // PTP seconds count from the 1970 epoch on the TAI scale, so this DateTime is labelled
            // TAI despite its Utc kind. Example: with an offset of 37, a TAI reading of
            // 12:00:37.000 shows as 12:00:00.000 UTC.
            DateTime asTai = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(tai);
            DateTime asUtc = asTai.AddSeconds(-a.CurrentUtcOffset);
            this.Set("PTP Time (TAI)", asTai.ToString("dd/MM/yyyy HH:mm:ss.fff") + " TAI");
            this.Set("PTP Time as UTC", asUtc.ToString("dd/MM/yyyy HH:mm:ss.fff") + " UTC");
        }
        if (snapshot.MeasuredTaiMinusUtc is { } taiUtc)
        {
            // Example: a taiUtc of 37.012 gives an error of 0.012, shown green as "+37.012 s
            // (error +12.0 ms)". The custom formats force a sign, and zero takes the positive
            // section.
            double error = taiUtc - ExpectedTaiOffset;
            bool fine = Math.Abs(error) <= TaiToleranceSeconds;
            this.Set(
                "Measured TAI - UTC",
                $"{taiUtc:+0.000;-0.000} s  (error {(error * 1000):+0.0;-0.0} ms)",
                fine);
        }
        else if (snapshot.SntpAttempted && snapshot.Sntp is null)
        {
            // The missing reference is spelled out only when SNTP was tried and failed; otherwise
            // the row keeps its current text.
            this.Set("Measured TAI - UTC", "No NTP reply from the unit - cannot establish UTC reference");
        }
        // Seconds are scaled to microseconds with no decimals; for example, 0.000350 becomes "350
        // us".
        this.Set("Mean Path Delay", snapshot.MeanPathDelaySeconds is { } delay ? $"{delay * 1e6:0} us" : "Waiting for Delay_Resp");
        this.Set(
            "Offset From Master",
            snapshot.OffsetFromMasterSeconds is { } offset ? $"{offset * 1e3:+0.000;-0.000} ms" : "Waiting for Delay_Resp");
        // The SNTP offset is negated so it reads with the same sign as Offset From Master, and
        // agreement is the absolute sum of the two raw values. Example: a PTP offset of +1.2 ms
        // and an SNTP offset of -1.0 ms show "+1.000 ms (agrees with PTP to 0.200 ms)".
        this.Set(
            "SNTP Cross-check",
            snapshot.Sntp is null
                ? "No NTP reply"
                : $"{-snapshot.Sntp.OffsetSeconds * 1e3:+0.000;-0.000} ms"
                  + (snapshot.OffsetFromMasterSeconds is { } off
                         ? $"  (agrees with PTP to {Math.Abs(off + snapshot.Sntp.OffsetSeconds) * 1e3:0.000} ms)"
                         : string.Empty));
        // Both verdicts are recomputed from the same snapshot on every tick, after the fields are
        // written.
        this.UpdateVerdicts(snapshot);
    }

    /// <summary>
    /// Sets the two headline labels. The TAI verdict prefers a measurement; without one it reports
    /// waiting if no Announce has been counted, and measuring otherwise. Each dataset verdict needs
    /// its full set of values, and any mix falls through to red.
    /// </summary>
    private void UpdateVerdicts(PtpSnapshot snapshot)
    {
        if (snapshot.MeasuredTaiMinusUtc is { } taiUtc)
        {
            // Uses the same tolerance test as the Measured TAI - UTC row, so the headline and that
            // row always agree in colour.
            bool pass = Math.Abs(taiUtc - ExpectedTaiOffset) <= TaiToleranceSeconds;
            _taiVerdict.ForeColor = pass ? Color.ForestGreen : Color.Firebrick;
            _taiVerdict.Text = pass
                                   ? $"PASS  -  PTP time is UTC {ExpectedTaiOffset:+0}s  ({taiUtc:+0.000} s measured)"
                                   : $"FAIL  -  PTP time is UTC {taiUtc:+0.000}s, expected {ExpectedTaiOffset:+0}s";
        }
        else if (snapshot.AnnounceCount == 0)
        {
            _taiVerdict.ForeColor = SystemColors.GrayText;
            _taiVerdict.Text = "Waiting for Announce from the grandmaster...";
        }
        else
        {
            _taiVerdict.ForeColor = SystemColors.GrayText;
            _taiVerdict.Text = "Measuring TAI offset...";
        }
        // Without an Announce, the dataset label returns to its initial grey text and the method
        // ends.
        PtpAnnounce? announce = snapshot.Announce;
        if (announce is null)
        {
            _datasetVerdict.ForeColor = SystemColors.GrayText;
            _datasetVerdict.Text = "Announced dataset not yet received";
            return;
        }

        PtpHeader header = announce.Header;
        // All eight conditions must hold for the GPS-locked verdict: clock class 6, accuracy 37
        // (0x25), time source 0x20, an announced offset of 37, and all four header flags set.
        bool synced = announce.ClockClass == 6
                      && announce.ClockAccuracy == ExpectedTaiOffset
                      && announce.TimeSource == 0x20
                      && announce.CurrentUtcOffset == ExpectedTaiOffset
                      && header.CurrentUtcOffsetValid
                      && header.PtpTimescale
                      && header.TimeTraceable
                      && header.FrequencyTraceable;
        // The unsynchronised verdict checks only five conditions; time source, announced offset
        // and the PTP timescale flag are not examined.
        bool degraded = announce.ClockClass == 248 && announce.ClockAccuracy == 0xFE && !header.TimeTraceable &&
                        !header.FrequencyTraceable && !header.CurrentUtcOffsetValid;
        if (synced)
        {
            _datasetVerdict.ForeColor = Color.ForestGreen;
            _datasetVerdict.Text = "GPS-locked dataset correct: clockClass 6, accuracy 0x25, GPS, all flags traceable";
        }
        else if (degraded)
        {
            _datasetVerdict.ForeColor = Color.DarkOrange;
            _datasetVerdict.Text = "Sync lost, degraded correctly: clockClass 248, accuracy 0xFE, traceability cleared";
        }
        else
        {
            _datasetVerdict.ForeColor = Color.Firebrick;
            _datasetVerdict.Text = "Dataset is neither a correct GPS-locked nor a correct unsynchronised set";
        }
    }

    /// <summary>
    /// Writes text to the named value label and colours it. A name not in _values is ignored, so a
    /// misspelt field in a caller fails silently. good defaults to null, which gives neutral
    /// ControlText.
    /// </summary>
    private void Set(string field, string text, bool? good = null)
    {
        if (!_values.TryGetValue(field, out Label? label))
        {
            return;
        }
        label.Text = text;
        label.ForeColor = good switch
        {
            true => Color.ForestGreen,
            false => Color.Firebrick,
            _ => SystemColors.ControlText,
        };
    }

    private static string YesNo(bool value) => value ? "Yes" : "No";

    /// <summary>
    /// Shows the measured interval next to the advertised one. For example, a measured 1.998
    /// against an advertised 2 reads "1.998 s  (advertised 2 s)", and an advertised 0.125 keeps its
    /// decimals through 0.###. With no measurement yet, the row reads "Measuring...".
    /// </summary>
    private static string Interval(double? measured, double advertised)
    {
        string advertisedText = $"advertised {advertised:0.###} s";
        return measured is { } seconds ? $"{seconds:0.000} s  ({advertisedText})" : $"Measuring...  ({advertisedText})";
    }

    /// <summary>
    /// A measurement within 20 percent of the advertised interval passes. For 2 s the band is 1.6
    /// to 2.4, so 2.3 is green and 2.5 is red. Returning null while unmeasured keeps the row
    /// neutral.
    /// </summary>
    private static bool? RateOk(double? measured, double advertised) => measured is { } seconds
                                                                            ? Math.Abs(seconds - advertised) <= 0.2 * advertised
                                                                            : null;

    /// <summary>
    /// One entry per displayed row, 27 in all, each giving a section heading, field name and
    /// tooltip text. The Field strings are the dictionary keys that Refresh uses, so renaming one
    /// here requires the matching Set call to change too.
    /// </summary>
    private static readonly (string Section, string Field, string Tip)[] Fields =
    [
        (
            "Grandmaster",
            "Source Address",
            "The IP address the Announce and Sync messages actually came from. Only traffic from the address under "
            + "test is accepted, so a second grandmaster on the LAN cannot corrupt the reading."),
        (
            "Grandmaster",
            "Grandmaster Identity",
            "The 8-byte clockIdentity of the best master clock, normally derived from the port's MAC address. If this "
            + "changes during a test another clock has won the Best Master Clock Algorithm."),
        (
            "Grandmaster",
            "Domain",
            "PTP domain number. Clocks only synchronise with grandmasters in the same domain; domain 0 is the default."),
        (
            "Grandmaster",
            "PTP Version",
            "The IEEE 1588 version in the message header. 2 means IEEE 1588-2008 (PTPv2)."),
        (
            "Grandmaster",
            "Steps Removed",
            "How many boundary clocks separate this listener from the grandmaster. 0 means the announcing clock is "
            + "itself the grandmaster."),
        (
            "Grandmaster",
            "Priority 1",
            "First tie-breaker in the Best Master Clock Algorithm. Lower wins, and it is compared before clock "
            + "quality, so it can force a particular unit to be grandmaster."),
        (
            "Grandmaster",
            "Priority 2",
            "Final tie-breaker in the Best Master Clock Algorithm, compared after clock class and accuracy. Lower wins."),
        (
            "Announced Clock Quality",
            "Clock Class",
            "How the grandmaster rates its own traceability. 6 means locked to a primary reference such as GPS. 248 is "
            + "the default for a clock that is not locked to anything and is what this unit must fall back to when GPS "
            + "sync is lost."),
        (
            "Announced Clock Quality",
            "Clock Accuracy",
            "The grandmaster's own estimate of how close its time is to the reference. 0x25 means within 10 "
            + "microseconds. 0xFE means unknown and is the expected value once sync is lost."),
        (
            "Announced Clock Quality",
            "Offset Scaled Log Variance",
            "A statistical measure of the grandmaster's clock stability, used as a tie-breaker in the Best Master "
            + "Clock Algorithm. 0xFFFF means not computed."),
        (
            "Announced Clock Quality",
            "Time Source",
            "What the grandmaster is ultimately synchronised to. 0x20 is GPS."),
        (
            "Announced Time Properties",
            "Current UTC Offset",
            "The TAI minus UTC offset the grandmaster is advertising, in seconds. PTP timestamps are on the TAI timescale, "
            + "so a client subtracts this value to obtain UTC. It must currently be 37."),
        (
            "Announced Time Properties",
            "UTC Offset Valid",
            "Set when the grandmaster knows the UTC offset is correct. If this is clear a client must not trust the "
            + "Current UTC Offset field, which is why it has to be set whenever the unit is GPS-locked."),
        (
            "Announced Time Properties",
            "PTP Timescale",
            "Set when the grandmaster's timestamps are on the PTP (TAI) timescale rather than an arbitrary local one. "
            + "This is what makes the 37 second offset meaningful."),
        (
            "Announced Time Properties",
            "Time Traceable",
            "Set when the time is traceable to a primary reference. Must be clear once GPS sync is lost."),
        (
            "Announced Time Properties",
            "Frequency Traceable",
            "Set when the frequency is traceable to a primary reference. Must be clear once GPS sync is lost."),
        (
            "Announced Time Properties",
            "Leap Second Pending",
            "The leap59 and leap61 flags. Set in the final minutes before a leap second is deleted or inserted at the "
            + "end of the current UTC day."),
        (
            "Message Timing",
            "Announce Interval",
            "Measured interval between Announce messages, compared with the interval the grandmaster advertises in the "
            + "logMessageInterval header field. They should agree."),
        (
            "Message Timing",
            "Sync Interval",
            "Measured interval between Sync messages, compared with the advertised logMessageInterval. A grandmaster "
            + "that sends slower than it advertises will starve its clients of corrections."),
        (
            "Message Timing",
            "Delay Mechanism",
            "Whether the grandmaster is two-step (Sync followed by a Follow_Up carrying the precise transmit timestamp) "
            + "or one-step, and whether it answers Delay_Req with Delay_Resp. A grandmaster that ignores Delay_Req "
            + "leaves clients unable to measure path delay."),
        (
            "Message Timing",
            "Messages Received",
            "Running count of each PTP message type accepted from the grandmaster since the test started."),
        (
            "Client-side Measurement",
            "PTP Time (TAI)",
            "The precise origin timestamp from the most recent Sync or Follow_Up, shown as the raw PTP time. This is "
            + "TAI, not UTC, so it reads 37 seconds ahead of wall clock time."),
        (
            "Client-side Measurement",
            "PTP Time as UTC",
            "The same timestamp after subtracting the announced Current UTC Offset. This is the UTC a correctly "
            + "written client would derive, and it should match real wall clock time."),
        (
            "Client-side Measurement",
            "Measured TAI - UTC",
            "The headline check. PTP time received off the wire, minus UTC obtained by SNTP from the same unit, "
            + "corrected for the measured path delay. It must be +37.000 seconds. Using the unit's own NTP service as "
            + "the UTC reference means this PC's clock does not have to be correct - its error cancels out."),
        (
            "Client-side Measurement",
            "Mean Path Delay",
            "One-way network delay measured with a real Delay_Req and Delay_Resp exchange, exactly as a PTP client "
            + "computes it. Software timestamping on Windows inflates this to hundreds of microseconds; it reflects "
            + "this PC, not the grandmaster."),
        (
            "Client-side Measurement",
            "Offset From Master",
            "How far this PC's clock is from the grandmaster after removing the TAI bias. Bounded by Windows software "
            + "timestamping, so it demonstrates that the PTP exchange works rather than measuring the grandmaster's "
            + "true accuracy."),
        (
            "Client-side Measurement",
            "SNTP Cross-check",
            "The same PC clock error measured independently by SNTP against the unit. If the PTP and SNTP figures "
            + "agree, both protocols on the unit are serving the same time and neither measurement is an artefact."),
    ];
}
