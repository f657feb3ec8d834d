using System;
using System.Windows.Forms;

namespace IxdeTec;

public sealed class MainForm : Form
{
    private readonly Label hardwareLabel = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8) };

    public MainForm()
    {
        Text = "IxdeTec";
        Width = 560;
        Height = 320;
        Controls.Add(hardwareLabel);
        Load += (_, _) => ShowHardware(HardwareDetector.Detect());
    }

    private void ShowHardware(PcHardwareInfo info)
    {
        var vram = info.VramGb.HasValue ? $"{info.VramGb} GB" : "unknown";
        hardwareLabel.Text = string.Join(Environment.NewLine,
            $"CPU: {info.CpuName}, {info.CpuCores} cores, {info.CpuThreads} threads",
            $"GPU: {info.GpuName}, memory {vram}",
            $"RAM: {info.RamGb} GB",
            $"OS: {info.OsName}, {info.OsArchitecture}",
            $"Screen: {info.ScreenWidth} x {info.ScreenHeight}");
    }
}
