// Stand-in for Windows Management Instrumentation (WMI) on machines that have none: rows from the file that WMI_ROWS names, else this machine's own facts.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    private readonly string className;

    /// <summary>Takes a "SELECT ... FROM Class" query; the class is all that is read of it.</summary>
    public ManagementObjectSearcher(string query)
    {
        className = query.Substring(query.LastIndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
    }

    public ManagementObjectCollection Get()
    {
        var file = Environment.GetEnvironmentVariable("WMI_ROWS");
        var rows = string.IsNullOrEmpty(file)
            ? new List<ManagementObject>()
            : File.ReadLines(file)
                .Select(line => line.Split('|'))
                .Where(fields => string.Equals(fields[0].Trim(), className, StringComparison.OrdinalIgnoreCase))
                .Select(fields => new ManagementObject(fields.Skip(1).Select(field => field.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2)
                    .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase)))
                .ToList();
        return new ManagementObjectCollection(rows.Count > 0 ? rows : MachineRows());
    }

    public void Dispose()
    {
    }

    private List<ManagementObject> MachineRows()
    {
        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        switch (className.ToLowerInvariant())
        {
            case "win32_processor":
                var logical = Environment.ProcessorCount.ToString();
                if (Fact("/proc/cpuinfo", "model name", ':') is { } name)
                    row["Name"] = name;
                row["NumberOfCores"] = Fact("/proc/cpuinfo", "cpu cores", ':') ?? logical;
                row["NumberOfLogicalProcessors"] = logical;
                break;
            case "win32_computersystem":
                var kilobytes = Fact("/proc/meminfo", "MemTotal", ':')?.Split(' ')[0];
                row["TotalPhysicalMemory"] = (long.Parse(kilobytes ?? "0") * 1024).ToString();
                break;
            case "win32_operatingsystem":
                if (Fact("/etc/os-release", "PRETTY_NAME", '=') is { } caption)
                    row["Caption"] = caption;
                row["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                break;
            default:
                // Win32_VideoController and the rest: Linux names no display adapter here.
                return new List<ManagementObject>();
        }

        return new List<ManagementObject> { new(row) };
    }

    /// <summary>The first value of a "key: value" or "key=value" line of a file, or null.</summary>
    private static string? Fact(string path, string key, char separator)
    {
        if (!File.Exists(path))
            return null;

        return File.ReadLines(path)
            .Select(line => line.Split(new[] { separator }, 2))
            .Where(pair => pair.Length == 2 && pair[0].Trim() == key)
            .Select(pair => pair[1].Trim().Trim('"'))
            .FirstOrDefault();
    }
}

public sealed class ManagementObjectCollection : IEnumerable
{
    private readonly List<ManagementObject> rows;

    internal ManagementObjectCollection(List<ManagementObject> rows)
    {
        this.rows = rows;
    }

    public IEnumerator GetEnumerator() => rows.GetEnumerator();
}

public sealed class ManagementObject
{
    private readonly Dictionary<string, string> properties;

    internal ManagementObject(Dictionary<string, string> properties)
    {
        this.properties = properties;
    }

    /// <summary>The property's value as text, or null where the row has no such property.</summary>
    public object? this[string propertyName] => properties.TryGetValue(propertyName, out var value) ? value : null;
}
