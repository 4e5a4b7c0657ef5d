/*
 * Describes a device as a record whose properties serialize under fixed JSON names. Only Id is
 * required. Every other field defaults to null, except Platform, which defaults to the windows
 * constant. Resolution nests a ScreenResolution object.
 */
using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Backend;

public sealed record DeviceInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("brand")] string? Brand = null,
    [property: JsonPropertyName("manufacturer")] string? Manufacturer = null,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("platform")] string Platform = DeviceInfo.WindowsPlatform,
    [property: JsonPropertyName("osVersion")] string? OsVersion = null,
    [property: JsonPropertyName("cpuType")] string? CpuType = null,
    [property: JsonPropertyName("cpuCores")] int? CpuCores = null,
    [property: JsonPropertyName("memoryMb")] int? MemoryMb = null,
    [property: JsonPropertyName("gpuName")] string? GpuName = null,
    [property: JsonPropertyName("gpuVendor")] string? GpuVendor = null,
    [property: JsonPropertyName("gpuMemoryMb")] int? GpuMemoryMb = null,
    [property: JsonPropertyName("dpi")] int? Dpi = null,
    [property: JsonPropertyName("orientation")] string? Orientation = null,
    [property: JsonPropertyName("batteryLevel")] double? BatteryLevel = null,
    [property: JsonPropertyName("batteryStatus")] string? BatteryStatus = null,
    [property: JsonPropertyName("resolution")] ScreenResolution? Resolution = null)
{
    /// <summary>
    /// Used as the default for Platform when a caller omits it; a constructor default must be a
    /// compile-time constant, which is why this is const.
    /// </summary>
    public const string WindowsPlatform = "windows";
    /// <summary>
    /// The record's constructor does not check Id against this limit.
    /// </summary>
    public const int MaxIdLength = 200;
}
