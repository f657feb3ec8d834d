/*
 * Starts a Windows Forms application and gathers a snapshot of the local PC's hardware.
 * HardwareDetector.Detect creates one PcHardwareInfo and passes it through CPU, GPU, RAM, OS and
 * display steps, each of which writes only its own fields. WMI queries are the main source, and
 * environment or runtime values are used when a query throws. GPU detection skips software and
 * virtual adapters, reads VRAM from the registry or else from WMI, scores each remaining adapter
 * and keeps the best one. Every step except the display step catches its own failures, so a
 * failure there leaves the defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxdeTec;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded COM apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}

/// <summary>
/// Fields that are not detected keep their initializers: "Unknown" or "Windows" for names, 0 for
/// counts and sizes, and null for VramGb.
/// </summary>
public sealed class PcHardwareInfo
{
    public string CpuName { get; set; } = "Unknown";
    public int CpuCores { get; set; }
    public int CpuThreads { get; set; }
    public string GpuName { get; set; } = "Unknown";
    public double? VramGb { get; set; }
    public double RamGb { get; set; }
    public string OsName { get; set; } = "Windows";
    public string OsArchitecture { get; set; } = RuntimeInformation.OSArchitecture.ToString();
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
}

public sealed class ScanResponse
{
    public string ScanId { get; set; } = "";
    public int ExpiresInSeconds { get; set; }
}

public sealed class DetectorVersionResponse
{
    public string LatestVersion { get; set; } = "";
    public string MinimumSupportedVersion { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
}

public static class HardwareDetector
{
    public static PcHardwareInfo Detect()
    {
        var result = new PcHardwareInfo();
        DetectCpu(result);
        DetectGpu(result);
        DetectRam(result);
        DetectOs(result);
        DetectDisplay(result);
        return result;
    }

    private static void DetectCpu(PcHardwareInfo result)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
            // The loop breaks after the first row, so on a machine with several processors only
            // the first one is reported.
            foreach (ManagementObject obj in searcher.Get())
            {
                result.CpuName = Clean(obj["Name"]?.ToString()) ?? "Unknown";
                result.CpuCores = Convert.ToInt32(obj["NumberOfCores"] ?? 0);
                result.CpuThreads = Convert.ToInt32(obj["NumberOfLogicalProcessors"] ?? 0);
                break;
            }
        }
        catch
        {
            // This path leaves CpuCores at 0, and ProcessorCount counts logical processors, so it
            // fills only the thread count.
            result.CpuName = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown";
            result.CpuThreads = Environment.ProcessorCount;
        }
    }

    private static void DetectGpu(PcHardwareInfo result)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController");
            var candidates = new List<GpuCandidate>();

            foreach (ManagementObject obj in searcher.Get())
            {
                var name = Clean(obj["Name"]?.ToString());
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (IsSoftwareOrVirtualGpu(name))
                    continue;

                // The registry size is tried first. WMI's AdapterRAM is a 32-bit field that cannot
                // report much beyond 4 GB, so it is only the fallback.
                var vram = TryReadVramFromRegistry(name) ?? TryReadWmiVramGb(obj["AdapterRAM"]);
                candidates.Add(new GpuCandidate
                {
                    Name = name,
                    VramGb = vram,
                    Score = ScoreGpuCandidate(name, vram),
                });
            }

            // Ties on score go to the adapter with more VRAM, and an unknown size counts as 0. If
            // no adapter is left, nothing is written and GpuName stays "Unknown".
            var chosen = candidates
                .OrderByDescending(candidate => candidate.Score)
                .ThenByDescending(candidate => candidate.VramGb ?? 0)
                .FirstOrDefault();
            if (chosen is null)
                return;

            result.GpuName = chosen.Name;
            result.VramGb = chosen.VramGb;
        }
        catch
        {
            // Keep fallback.
        }
    }

    private static bool IsSoftwareOrVirtualGpu(string name)
    {
        // Lowercasing with the invariant culture makes every Contains check below
        // case-insensitive.
        var lower = name.ToLowerInvariant();
        return lower.Contains("microsoft basic") ||
            lower.Contains("remote display") ||
            lower.Contains("virtual display") ||
            lower.Contains("virtualbox") ||
            lower.Contains("vmware");
    }

    /// <summary>
    /// The rules add up independently. For example, "NVIDIA GeForce RTX 3060" with 12 GB scores
    /// 1000 for nvidia, 250 for " rtx " and 120 for VRAM, giving 1370. "Intel(R) UHD Graphics 630"
    /// with 1 GB scores -600 + 10 = -590.
    /// </summary>
    private static int ScoreGpuCandidate(string name, double? vramGb)
    {
        var lower = name.ToLowerInvariant();
        var score = 0;

        if (lower.Contains("nvidia") || lower.Contains("geforce") || lower.Contains("quadro") || lower.Contains("rtx a"))
            score += 1000;
        if (lower.Contains("radeon rx") || lower.Contains("radeon pro"))
            score += 950;
        if (lower.Contains("intel arc"))
            score += 900;
        // The surrounding spaces match these tokens only as separate words inside the name, not at
        // its start or end.
        if (lower.Contains(" rtx ") || lower.Contains(" gtx ") || lower.Contains(" rx "))
            score += 250;

        // EndsWith means "AMD Radeon Graphics" is penalized, while names that continue past that
        // phrase are not.
        if (lower.Contains("uhd graphics") || lower.Contains("iris xe") || lower.Contains("iris(r) xe") || lower.Contains("vega graphics") || lower.EndsWith("radeon graphics") || lower.Contains("radeon 780m") || lower.Contains("radeon 760m") || lower.Contains("radeon 680m") || lower.Contains("radeon 660m"))
            score -= 600;

        // The bonus is 10 points per GB, capped at 200, so every card with 20 GB or more gets the
        // same bonus.
        if (vramGb.HasValue && vramGb.Value > 0)
            score += (int)Math.Min(200, Math.Round(vramGb.Value * 10));

        return score;
    }

    private static double? TryReadWmiVramGb(object? adapterRam)
    {
        try
        {
            if (adapterRam is null)
                return null;

            var bytes = Convert.ToUInt64(adapterRam);
            // For example, 4294967296 bytes becomes 4.0. A value that cannot convert to an
            // unsigned number throws and ends in null through the catch.
            return bytes <= 0 ? null : Math.Round(bytes / 1024d / 1024d / 1024d, 1);
        }
        catch
        {
            return null;
        }
    }

    private static double? TryReadVramFromRegistry(string gpuName)
    {
        try
        {
            // Each subkey here is an adapter class key. Only its instance subkeys 0000 to 0002 are
            // probed.
            using var videoKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Video");
            if (videoKey is null)
                return null;

            foreach (var classKeyName in videoKey.GetSubKeyNames())
            {
                foreach (var index in new[] { "0000", "0001", "0002" })
                {
                    using var gpuKey = videoKey.OpenSubKey($@"{classKeyName}\{index}");
                    if (gpuKey is null)
                        continue;

                    var driverDesc = gpuKey.GetValue("DriverDesc")?.ToString();
                    if (string.IsNullOrWhiteSpace(driverDesc))
                        continue;

                    if (!NamesLikelyMatch(gpuName, driverDesc))
                        continue;

                    // The size may be stored as a QWORD, as an 8-byte binary value or as a DWORD,
                    // and the formats are tried in that order. A matching entry with none of them
                    // lets the search continue.
                    if (gpuKey.GetValue("HardwareInformation.qwMemorySize") is long l64 && l64 > 0)
                        return Math.Round(l64 / 1024d / 1024d / 1024d, 1);

                    if (gpuKey.GetValue("HardwareInformation.qwMemorySize") is byte[] bytes && bytes.Length >= 8)
                    {
                        var raw = BitConverter.ToUInt64(bytes, 0);
                        if (raw > 0)
                            return Math.Round(raw / 1024d / 1024d / 1024d, 1);
                    }

                    if (gpuKey.GetValue("HardwareInformation.MemorySize") is int i32 && i32 > 0)
                        return Math.Round(i32 / 1024d / 1024d / 1024d, 1);
                }
            }
        }
        catch
        {
            // Best-effort only.
        }

        return null;
    }

    private static bool NamesLikelyMatch(string first, string second)
    {
        // Removes vendor and branding words, then keeps only letters and digits. For example,
        // "Intel(R) Arc(TM) A770 Graphics" becomes "arca770".
        static string Normalize(string value)
        {
            return new string(
                value.ToLowerInvariant()
                    .Replace("(r)", "")
                    .Replace("(tm)", "")
                    .Replace("nvidia", "")
                    .Replace("amd", "")
                    .Replace("intel", "")
                    .Replace("geforce", "")
                    .Replace("radeon", "")
                    .Replace("graphics", "")
                    .Replace("gpu", "")
                    .Where(char.IsLetterOrDigit)
                    .ToArray());
        }

        var left = Normalize(first);
        var right = Normalize(second);
        // A name made only of vendor words normalizes to empty and is never treated as a match.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        // An exact match is required after normalizing, so model names that differ even slightly
        // do not match.
        return string.Equals(left, right, StringComparison.Ordinal);
    }

    private static void DetectRam(PcHardwareInfo result)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                var bytes = Convert.ToUInt64(obj["TotalPhysicalMemory"] ?? 0);
                // For example, 17179869184 bytes becomes 16.0.
                result.RamGb = Math.Round(bytes / 1024d / 1024d / 1024d, 1);
                break;
            }
        }
        catch
        {
            result.RamGb = 0;
        }
    }

    private static void DetectOs(PcHardwareInfo result)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, OSArchitecture FROM Win32_OperatingSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                result.OsName = Clean(obj["Caption"]?.ToString()) ?? "Windows";
                // A blank WMI value falls back to the runtime's view of the architecture.
                result.OsArchitecture = Clean(obj["OSArchitecture"]?.ToString()) ?? RuntimeInformation.OSArchitecture.ToString();
                break;
            }
        }
        catch
        {
            // On failure OsArchitecture keeps its initializer value, which also comes from the
            // runtime.
            result.OsName = RuntimeInformation.OSDescription;
        }
    }

    private static void DetectDisplay(PcHardwareInfo result)
    {
        // With no primary screen, Rectangle.Empty gives a width and height of 0. This step has no
        // catch, so an exception here reaches the caller of Detect.
        var bounds = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
        result.ScreenWidth = bounds.Width;
        result.ScreenHeight = bounds.Height;
    }

    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Only runs of space characters are collapsed, so tabs stay as they are. Returning null
        // for blank input lets callers fall back to a default with ??.
        return string.Join(" ", value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>
    /// Holds each adapter's data only long enough to rank the adapters against each other.
    /// </summary>
    private sealed class GpuCandidate
    {
        public string Name { get; init; } = "";
        public double? VramGb { get; init; }
        public int Score { get; init; }
    }
}
