// Stand-in for the capture library's Direct3D 11 device factory. The real one creates the
// hardware D3D11 device that Windows.Graphics.Capture and the encoder share; this one holds
// no device, so it can always be created.
namespace DalneRen.GameLibrary.Capture;

public sealed class D3DDeviceFactory : IDisposable
{
    private D3DDeviceFactory(string adapterDescription) => AdapterDescription = adapterDescription;

    /// <summary>The adapter the device was created on.</summary>
    public string AdapterDescription { get; }

    public static D3DDeviceFactory Create() => new("capture stand-in (no Direct3D device)");

    public void Dispose()
    {
    }
}
