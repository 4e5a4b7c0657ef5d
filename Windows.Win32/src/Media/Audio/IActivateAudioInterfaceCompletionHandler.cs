/*
 * Declares the COM callback, requiring Windows 8, that a caller implements and passes to
 * ActivateAudioInterfaceAsync to be told when activation has finished.
 */
namespace Windows.Win32.Media.Audio;

#pragma warning disable CS1591

/// <summary>Called back when <c>ActivateAudioInterfaceAsync</c> has finished activating.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/mmdeviceapi/nn-mmdeviceapi-iactivateaudiointerfacecompletionhandler">IActivateAudioInterfaceCompletionHandler</see>.</remarks>
[global::System.Runtime.InteropServices.Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown), global::System.Runtime.InteropServices.ComImport()]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal interface IActivateAudioInterfaceCompletionHandler
{
	/// <summary>
	/// Receives the finished operation; its result is read by calling GetActivateResult on it.
	/// </summary>
	void ActivateCompleted(global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation activateOperation);
}
