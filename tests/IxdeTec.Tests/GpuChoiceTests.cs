/*
 * Checks which GPU HardwareDetector.Detect reports and where its memory comes from. Each test
 * writes Win32_VideoController rows to a temporary file, points WMI_ROWS at it and creates a card
 * key whose DriverDesc names a card and whose memory size is 12 GiB. Dispose clears the variable,
 * removes the key tree and deletes the file, so the next test starts bare.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace IxdeTec.Tests;

/// <summary>
/// The GPU rules of HardwareDetector, with WMI rows in a WMI_ROWS file for stubs/System.Management
/// and a card's key in Mono's own registry.
/// </summary>
public class GpuChoiceTests : IDisposable
{
    private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Video\{IxdeTec-Tests}";
    /// <summary>
    /// AdapterRAM is in bytes: Intel has 1 GiB, NVIDIA 4293918720 (about 3.999 GiB, expected as
    /// 4.0), Basic 8 GiB and VirtualBox 4 GiB. Basic has the most, yet it does not win.
    /// </summary>
    private const string Intel = "Win32_VideoController|Name=Intel(R) UHD Graphics|AdapterRAM=1073741824";
    private const string Nvidia = "Win32_VideoController|Name=NVIDIA GeForce RTX 3060|AdapterRAM=4293918720";
    private const string Basic = "Win32_VideoController|Name=Microsoft Basic Display Adapter|AdapterRAM=8589934592";
    private const string VirtualBox = "Win32_VideoController|Name=VirtualBox Graphics Adapter|AdapterRAM=4294967296";
    private readonly string rowsFile = Path.GetTempFileName();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WMI_ROWS", null);
        // With false, a missing key tree does not throw, so Dispose also works when Detect was
        // never reached.
        Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);
        File.Delete(rowsFile);
    }

    private PcHardwareInfo Detect(string driverDesc, params string[] rows)
    {
        File.WriteAllLines(rowsFile, rows);
        Environment.SetEnvironmentVariable("WMI_ROWS", rowsFile);
        using (var card = Registry.LocalMachine.CreateSubKey(ClassKey + @"\0000"))
        {
            card.SetValue("DriverDesc", driverDesc);
            // 12 × 1024³ = 12884901888 bytes, too large for a 32-bit value, hence QWord; the tests
            // expect 12.0 only when DriverDesc matches the chosen card.
            card.SetValue("HardwareInformation.qwMemorySize", 12L * 1024 * 1024 * 1024, RegistryValueKind.QWord);
        }

        return HardwareDetector.Detect();
    }

    [Fact]
    public void DiscreteCardWinsWithTheMemoryOfItsRegistryKey()
    {
        var info = Detect("NVIDIA GeForce RTX 3060", Basic, Intel, Nvidia, VirtualBox);

        Assert.Equal("NVIDIA GeForce RTX 3060", info.GpuName);
        Assert.Equal(12.0, info.VramGb);
    }

    [Fact]
    public void MemoryComesFromAdapterRamWhenTheRegistryNamesAnotherCard()
    {
        // The registry names a card that is absent from the rows, so its 12 GiB is not used, and
        // NVIDIA's AdapterRAM gives 4.0.
        var info = Detect("AMD Radeon RX 7800 XT", Intel, Nvidia);

        Assert.Equal("NVIDIA GeForce RTX 3060", info.GpuName);
        Assert.Equal(4.0, info.VramGb);
    }

    [Fact]
    public void OnlySoftwareOrVirtualAdaptersLeaveTheGpuUnknown()
    {
        var info = Detect("Microsoft Basic Display Adapter", Basic, VirtualBox);

        Assert.Equal("Unknown", info.GpuName);
        Assert.Null(info.VramGb);
    }
}
