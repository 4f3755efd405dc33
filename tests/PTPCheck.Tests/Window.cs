using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

// The window tests share the stand-in's ports and the display: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PTPCheck.Tests;

/// <summary>
/// The main window as Program makes it, used as the engineer uses it: type the grandmaster, set the
/// domain, press Start and read the fields. Given options, the grandmaster stand-in runs beside it.
/// </summary>
internal sealed class Window : IDisposable
{
    private readonly Process? _grandmaster;

    public Window(string? grandmasterOptions = null)
    {
        if (grandmasterOptions is not null)
        {
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Grandmaster.exe");
            _grandmaster = Process.Start(
                new ProcessStartInfo("mono", $"\"{stub}\" {grandmasterOptions}") { UseShellExecute = false, RedirectStandardOutput = true });
            _grandmaster!.StandardOutput.ReadLine(); // its banner comes once its sockets are open
        }
        this.Form.Show();
    }

    public MainForm Form { get; } = new();

    public TextBox Address => this.All().OfType<TextBox>().Single(box => box.Parent is not NumericUpDown);
    public NumericUpDown Domain => this.All().OfType<NumericUpDown>().Single();
    public Button StartButton => this.All().OfType<Button>().Single();
    public Label Status => (Label)this.Address.Parent!.Controls.Cast<Control>().Last();
    public Label TaiVerdict => (Label)this.Form.Controls[2].Controls[1];
    public Label DatasetVerdict => (Label)this.Form.Controls[2].Controls[0];
    public PtpMonitor? Monitor => (PtpMonitor?)typeof(MainForm).GetField("_monitor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(this.Form);

    public void Start(string address, int domain = 0)
    {
        this.Address.Text = address;
        this.Domain.Value = domain;
        this.StartButton.PerformClick();
    }

    /// <summary>The value label beside the field's name in the grid.</summary>
    public Label Field(string name)
    {
        Label caption = this.All().OfType<Label>().Single(label => label.Text == name + ":");
        return (Label)caption.Parent!.Controls[caption.Parent.Controls.IndexOf(caption) + 1];
    }

    /// <summary>Runs the window's message loop until the condition holds or the time is up.</summary>
    public bool WaitFor(Func<bool> condition, double seconds = 12)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public void Pump(double seconds) => this.WaitFor(() => false, seconds);

    public void AssertField(string name, string startsWith, Color? colour = null)
    {
        Assert.True(this.WaitFor(() => this.Field(name).Text.StartsWith(startsWith)), $"{name}: {this.Field(name).Text}");
        if (colour is not null)
        {
            Assert.Equal(colour, this.Field(name).ForeColor);
        }
    }

    public void Dispose()
    {
        this.Form.Close();
        this.Form.Dispose();
        if (_grandmaster is not null)
        {
            _grandmaster.Kill();
            _grandmaster.WaitForExit();
        }
    }

    private IEnumerable<Control> All() => All(this.Form);

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}
