// Stand-in for the capture library's environment probe. The real probe asks Windows for
// Windows.Graphics.Capture, a hardware D3D11 device and Media Foundation; the stand-in needs
// none of them, so it reports its own capabilities and says that it is the stand-in.
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Capture;

public sealed record EnvironmentProbeResult(
    bool WgcSupported,
    bool D3D11Available,
    bool MediaFoundationAvailable,
    string? Failure,
    string? AdapterDescription,
    long AdapterDedicatedVideoMemoryBytes)
{
    public bool CanCapture => WgcSupported && D3D11Available && MediaFoundationAvailable;

    /// <summary>Probes what this machine can capture with.</summary>
    public static EnvironmentProbeResult Probe(ILogger logger)
    {
        using var devices = D3DDeviceFactory.Create();
        logger.Info("capture", "environment probe: the capture stand-in records a frame count, not pixels");
        return new EnvironmentProbeResult(true, true, true, null, devices.AdapterDescription, 0);
    }

    public override string ToString() =>
        $"environment: capture {(CanCapture ? "available" : "UNAVAILABLE")} (wgc={WgcSupported}, d3d11={D3D11Available}, " +
        $"mf={MediaFoundationAvailable}), adapter \"{AdapterDescription ?? "none"}\"" + (Failure is null ? string.Empty : $": {Failure}");
}
