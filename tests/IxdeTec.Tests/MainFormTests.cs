/*
 * Compares the lines that a shown MainForm displays with an independent HardwareDetector.Detect
 * call. The assembly attribute turns off parallel runs for all test classes, which share the
 * process console, the WMI_ROWS variable, a registry key and a port.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeTec.Tests;

public class MainFormTests
{
    [Fact]
    public void MainFormShowsTheDetectedHardware()
    {
        var expected = HardwareDetector.Detect();
        using var form = new MainForm();
        form.Show();
        // No message pumping is needed here: Show raises Load, which sets the hardware lines
        // before its first await.
        var text = string.Join("\n", form.Controls.Cast<Control>().Select(control => control.Text));

        Assert.Equal("IxdeTec", form.Text);
        Assert.Contains($"CPU: {expected.CpuName}, {expected.CpuCores} cores, {expected.CpuThreads} threads", text);
        Assert.Contains($"GPU: {expected.GpuName}, memory {(expected.VramGb.HasValue ? $"{expected.VramGb} GB" : "unknown")}", text);
        Assert.Contains($"RAM: {expected.RamGb} GB", text);
        Assert.Contains($"OS: {expected.OsName}, {expected.OsArchitecture}", text);
        Assert.Contains($"Screen: {expected.ScreenWidth} x {expected.ScreenHeight}", text);
    }
}
