namespace Windows.Win32;

/// <summary>
/// Convenience extension methods for <see cref="Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation"/>.
/// </summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/mmdeviceapi/nf-mmdeviceapi-iactivateaudiointerfaceasyncoperation-getactivateresult">GetActivateResult</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal static unsafe class Media_Audio_IActivateAudioInterfaceAsyncOperation_Extensions
{
    /// <summary>
    /// Pins the caller's HRESULT for the whole call so the native method can write through the
    /// pointer.
    /// </summary>
    internal static void GetActivateResult(this Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation @this, out Windows.Win32.Foundation.HRESULT activateResult, out object? activatedInterface)
    {
        fixed (global::Windows.Win32.Foundation.HRESULT* pactivateResult = &activateResult)
            @this.GetActivateResult(pactivateResult, out activatedInterface);
    }
}
