/*
 * Builds the main window, which detects this machine's hardware when it loads, shows it as text
 * lines and then asks the detector service for its release record. An update note goes in
 * versionLabel, or, for a build below the minimum, a stop notice that also disables sending. The
 * button posts the detected hardware and shows the scan id and how long it stays valid. The
 * hardware field is shared between the two steps: Load fills it and each click posts it. The async
 * handlers resume on the UI thread, so they set label text directly.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxdeTec;

public sealed class MainForm : Form
{
    private readonly Label hardwareLabel = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8) };
    private readonly Button sendButton = new() { Text = "Send scan", Dock = DockStyle.Top };
    private readonly Label versionLabel = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8) };
    private readonly Label scanLabel = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8) };
    /// <summary>
    /// DetectorApi builds its HttpClient from the ApiBaseUrl app setting in its field initializer,
    /// so constructing this form already needs that setting.
    /// </summary>
    private readonly DetectorApi api = new();
    /// <summary>
    /// Starts as an empty record and is replaced in Load; SendScanAsync posts whatever this field
    /// holds at the time of the click.
    /// </summary>
    private PcHardwareInfo hardware = new();

    public MainForm()
    {
        Text = "IxdeTec";
        Width = 760;
        Height = 320;
        // Docked at the top, the control added last stands highest.
        Controls.AddRange(new Control[] { scanLabel, versionLabel, sendButton, hardwareLabel });
        // Load is raised when the form is first shown, not at construction; detection and
        // ShowHardware run before the first await, so the hardware lines are set before the
        // version request goes out.
        Load += async (_, _) =>
        {
            hardware = HardwareDetector.Detect();
            ShowHardware(hardware);
            await CheckVersionAsync();
        };
        sendButton.Click += async (_, _) => await SendScanAsync();
    }

    private void ShowHardware(PcHardwareInfo info)
    {
        // A null VramGb reads "memory unknown"; a value of 12.0, for example, reads "memory 12
        // GB".
        var vram = info.VramGb.HasValue ? $"{info.VramGb} GB" : "unknown";
        hardwareLabel.Text = string.Join(Environment.NewLine,
            $"CPU: {info.CpuName}, {info.CpuCores} cores, {info.CpuThreads} threads",
            $"GPU: {info.GpuName}, memory {vram}",
            $"RAM: {info.RamGb} GB",
            $"OS: {info.OsName}, {info.OsArchitecture}",
            $"Screen: {info.ScreenWidth} x {info.ScreenHeight}");
    }

    private async Task CheckVersionAsync()
    {
        try
        {
            var release = await api.GetVersionAsync();
            var current = typeof(MainForm).Assembly.GetName().Version;
            if (current < Version.Parse(release.MinimumSupportedVersion))
            {
                versionLabel.Text = $"This version is no longer supported. Update to {release.LatestVersion} at {release.DownloadUrl}.";
                sendButton.Enabled = false;
            }
            else if (current < Version.Parse(release.LatestVersion))
            {
                versionLabel.Text = $"Update available: {release.LatestVersion}, released {release.ReleaseDate}, at {release.DownloadUrl}.";
            }
        }
        catch (Exception ex)
        {
            // Connection errors, a non-success status, a version string that does not parse and a
            // null body all end here; the send button keeps its state.
            versionLabel.Text = $"The version check failed: {ex.Message}";
        }
    }

    private async Task SendScanAsync()
    {
        // Disabled while the post is in flight so that a second click cannot start another one;
        // both the success path and the failure path fall through to re-enable it.
        sendButton.Enabled = false;
        try
        {
            var scan = await api.SendScanAsync(hardware);
            // Integer division: 900 seconds shows as 15 minutes, and 899 would show as 14.
            scanLabel.Text = $"Scan {scan.ScanId} sent; it stays valid for {scan.ExpiresInSeconds / 60} minutes.";
        }
        catch (Exception ex)
        {
            scanLabel.Text = $"Sending the scan failed: {ex.Message}";
        }

        sendButton.Enabled = true;
    }
}
