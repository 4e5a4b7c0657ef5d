using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using DalneRen.GameLibrary.Core.Backend;
using Microsoft.Win32;

namespace DalneRen.GameLibrary.Core.Diagnostics;

/// <summary>
/// Describes this machine for the backend's <c>device</c> object and names the network the
/// upload will travel over. Every read is best effort: a value that cannot be had is left
/// null rather than failing the session it describes.
/// </summary>
public static class WindowsDeviceProbe
{
    private const string LogCategory = "device";
    private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
    private const string ProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    private const long BytesPerMegabyte = 1024L * 1024;

    /// <summary>
    /// The device as the backend records it. The GPU is given by the caller (the capture
    /// probe found it), as is the captured resolution when one is known.
    /// </summary>
    public static DeviceInfo Describe(
        string deviceId,
        string? gpuName,
        long gpuDedicatedMemoryBytes,
        ScreenResolution? resolution,
        ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        var log = logger ?? NullLogger.Instance;

        // This is the memory available to the GC, which a configured limit can hold below
        // installed RAM.
        var totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        return new DeviceInfo(
            Id: deviceId.Length > DeviceInfo.MaxIdLength ? deviceId[..DeviceInfo.MaxIdLength] : deviceId,
            Name: Environment.MachineName,
            Manufacturer: ReadMachineString(BiosKey, "SystemManufacturer", log),
            Model: ReadMachineString(BiosKey, "SystemProductName", log),
            OsVersion: RuntimeInformation.OSDescription,
            CpuType: ReadMachineString(ProcessorKey, "ProcessorNameString", log)
                ?? RuntimeInformation.OSArchitecture.ToString(),
            CpuCores: Environment.ProcessorCount,
            MemoryMb: totalMemory > 0 ? (int)(totalMemory / BytesPerMegabyte) : null,
            GpuName: string.IsNullOrWhiteSpace(gpuName) ? null : gpuName.Trim(),
            GpuVendor: GpuVendorOf(gpuName),
            GpuMemoryMb: gpuDedicatedMemoryBytes > 0 ? (int)(gpuDedicatedMemoryBytes / BytesPerMegabyte) : null,
            Orientation: resolution?.Orientation,
            Resolution: resolution);
    }

    /// <summary>
    /// The kind of the interface that carries traffic: <c>ethernet</c>, <c>wifi</c>,
    /// <c>cellular</c> or <c>other</c> for the first interface that is up and has a gateway,
    /// <c>none</c> when there is no such interface, <c>unknown</c> when it cannot be read.
    /// </summary>
    public static string DescribeNetworkType(ILogger? logger = null)
    {
        try
        {
            // Loopback and tunnel interfaces are excluded. When several interfaces qualify, the
            // first in the OS enumeration order decides the type.
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .FirstOrDefault(nic => nic.GetIPProperties().GatewayAddresses.Count > 0);

            return active?.NetworkInterfaceType switch
            {
                null => "none",
                NetworkInterfaceType.Wireless80211 => "wifi",
                NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
                    or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
                    or NetworkInterfaceType.GigabitEthernet => "ethernet",
                _ => "other",
            };
        }
        catch (Exception exception)
        {
            (logger ?? NullLogger.Instance).Debug(LogCategory, "could not read the network interfaces: " + exception.Message);
            return "unknown";
        }
    }

    /// <summary>
    /// Order matters: a name containing both NVIDIA and one of the later words is reported as
    /// NVIDIA. All matches ignore case.
    /// </summary>
    private static string? GpuVendorOf(string? gpuName) => gpuName switch
    {
        null => null,
        _ when gpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) => "NVIDIA",
        _ when gpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || gpuName.Contains("Radeon", StringComparison.OrdinalIgnoreCase) => "AMD",
        _ when gpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase) => "Intel",
        _ => null,
    };

    private static string? ReadMachineString(string key, string name, ILogger logger)
    {
        // Returning null off Windows keeps Describe usable there. Callers fall back or leave the
        // field null.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var subKey = Registry.LocalMachine.OpenSubKey(key);
            // Only non-blank string values count. Other registry value types, or a missing key,
            // give null.
            return subKey?.GetValue(name) is string value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }
        catch (Exception exception)
        {
            logger.Debug(LogCategory, $"could not read {name}: {exception.Message}");
            return null;
        }
    }
}
