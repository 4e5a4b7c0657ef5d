/*
 * Declares the COM interface, requiring Windows 8, through which an asynchronous audio-interface
 * activation reports its outcome once it has completed.
 */
namespace Windows.Win32.Media.Audio;

#pragma warning disable CS1591

/// <summary>An asynchronous audio-interface activation, and its result once complete.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/mmdeviceapi/nn-mmdeviceapi-iactivateaudiointerfaceasyncoperation">IActivateAudioInterfaceAsyncOperation</see>.</remarks>
[global::System.Runtime.InteropServices.Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown), global::System.Runtime.InteropServices.ComImport()]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal interface IActivateAudioInterfaceAsyncOperation
{
	/// <summary>
	/// Writes the activation's HRESULT through the pointer and returns the activated interface as
	/// an IUnknown-marshalled object. The object is only usable when that HRESULT succeeded, which
	/// is why it is typed as nullable.
	/// </summary>
	unsafe void GetActivateResult(global::Windows.Win32.Foundation.HRESULT* activateResult, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object? activatedInterface);
}
