/*
 * Collects four identifiers of this machine and keeps only their SHA-256 hashes. On Windows they
 * are the MachineGuid, the system UUID, the baseboard serial and the system volume's serial; on
 * Linux the machine-id, the DMI product UUID, the DMI board serial and the root filesystem's UUID.
 * A fact the system does not give, or cannot be read, stays empty, and an empty part never counts
 * as a match.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The hashed identifiers of one machine, in the order tokens and trial statements list them.
/// </summary>
public sealed class HardwareComponents
{
    public string MachineGuidHash { get; init; } = string.Empty;

    public string SystemUuidHash { get; init; } = string.Empty;

    public string BaseboardSerialHash { get; init; } = string.Empty;

    public string VolumeSerialHash { get; init; } = string.Empty;

    /// <summary>The four hashes: machine GUID, system UUID, baseboard serial, volume serial.</summary>
    public string[] AsArray() => [MachineGuidHash, SystemUuidHash, BaseboardSerialHash, VolumeSerialHash];

    /// <summary>
    /// How many positions hold the same hash in both, counting only those where both are
    /// non-empty.
    /// </summary>
    public int CountMatches(HardwareComponents other) =>
        AsArray().Zip(other.AsArray()).Count(pair => !string.IsNullOrEmpty(pair.First) && pair.First == pair.Second);
}

/// <summary>
/// Reads this machine's identifiers.
/// </summary>
public static class HardwareFingerprint
{
    /// <summary>This machine's four identifiers, each hashed; empty where there is none.</summary>
    public static HardwareComponents Collect()
    {
        if (OperatingSystem.IsWindows())
        {
            return CollectWindows();
        }

        return new HardwareComponents
        {
            MachineGuidHash = Hash(Fact(() => File.ReadAllText("/etc/machine-id"))),
            SystemUuidHash = Hash(Fact(() => File.ReadAllText("/sys/class/dmi/id/product_uuid"))),
            BaseboardSerialHash = Hash(Fact(() => File.ReadAllText("/sys/class/dmi/id/board_serial"))),
            VolumeSerialHash = Hash(Fact(RootVolumeUuid)),
        };
    }

    /// <summary>The MachineGuid, the system UUID, the baseboard serial and the system volume's serial.</summary>
    [SupportedOSPlatform("windows")]
    private static HardwareComponents CollectWindows() => new()
    {
        MachineGuidHash = Hash(Fact(MachineGuid)),
        SystemUuidHash = Hash(Fact(() => Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"))),
        BaseboardSerialHash = Hash(Fact(() => Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"))),
        VolumeSerialHash = Hash(Fact(() => Wmi(
            $"SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID = '{Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\')}'",
            "VolumeSerialNumber"))),
    };

    /// <summary>The MachineGuid value Windows keeps under HKLM\SOFTWARE\Microsoft\Cryptography.</summary>
    [SupportedOSPlatform("windows")]
    private static string? MachineGuid()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    /// <summary>The first value of the property in the answer to a WMI query.</summary>
    [SupportedOSPlatform("windows")]
    private static string? Wmi(string query, string property)
    {
        using var searcher = new ManagementObjectSearcher(query);
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().Select(item => item[property]?.ToString()).FirstOrDefault();
    }

    /// <summary>The UUID of the filesystem mounted at "/", found among /dev/disk/by-uuid.</summary>
    private static string? RootVolumeUuid()
    {
        var device = File.ReadLines("/proc/mounts").Select(line => line.Split(' '))
            .FirstOrDefault(fields => fields.Length > 1 && fields[1] == "/")?[0];
        return Directory.GetFiles("/dev/disk/by-uuid")
            .FirstOrDefault(link => File.ResolveLinkTarget(link, true)?.FullName == device) is { } found
                ? Path.GetFileName(found)
                : null;
    }

    /// <summary>The fact, trimmed; empty when reading it fails.</summary>
    private static string Fact(Func<string?> read)
    {
        try
        {
            return read()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Uppercase hex SHA-256 of the text's UTF-8 bytes; empty text stays empty.</summary>
    private static string Hash(string fact) =>
        fact.Length == 0 ? string.Empty : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fact)));
}
