/*
 * Declares native Win32 entry points for handles, events, high-resolution timing, asynchronous
 * audio interface activation, BSTR freeing and window display affinity, along with audio
 * constants. The SafeHandle overloads raise the handle's reference count for the duration of the
 * native call and forward to the raw HANDLE import. The out-long overloads pin the caller's
 * variable and forward to the pointer import.
 */
namespace Windows.Win32;

#pragma warning disable CS1591

/// <summary>
/// P/Invoke method wrappers, along with supporting constants and types.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal static partial class PInvoke
{
	/// <summary>The string "VAD\Process_Loopback"</summary>
	/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/coreaudio/virtual-audio-device-constants-and-guids/virtual_audio_device_process_loopback">VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK</see>.</remarks>
    internal const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = @"VAD\Process_Loopback";

    /// <summary>
    /// Format tag for uncompressed integer PCM samples in a wave format description.
    /// </summary>
    internal const uint WAVE_FORMAT_PCM = 1u;

    /// <summary>
    /// 0x20000 and the event-callback flag 0x40000 are separate bits, so both can be combined with
    /// bitwise OR in one stream-flags value.
    /// </summary>
    internal const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 131072u;

    internal const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 262144u;

    /// <summary>
    /// SetLastError = true saves the native error code so Marshal.GetLastWin32Error can read it
    /// after a FALSE return; the search-path attribute loads the DLL only from System32.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "CloseHandle", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL CloseHandle(global::Windows.Win32.Foundation.HANDLE hObject);

    /// <summary>
    /// Null attributes give default security, bManualReset chooses whether the event stays signaled
    /// until reset, and a null name makes an unnamed event; a null HANDLE is returned on failure.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "CreateEventW", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
	internal static extern unsafe global::Windows.Win32.Foundation.HANDLE CreateEvent([global::System.Runtime.InteropServices.OptionalAttribute()] global::Windows.Win32.Security.SECURITY_ATTRIBUTES* lpEventAttributes, global::Windows.Win32.Foundation.BOOL bManualReset, global::Windows.Win32.Foundation.BOOL bInitialState, [global::System.Runtime.InteropServices.OptionalAttribute()] global::Windows.Win32.Foundation.PCWSTR lpName);

    /// <summary>
    /// Blocks until the handle is signaled or dwMilliseconds pass; the WAIT_EVENT result tells
    /// which happened.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "WaitForSingleObject", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
	internal static extern global::Windows.Win32.Foundation.WAIT_EVENT WaitForSingleObject(global::Windows.Win32.Foundation.HANDLE hHandle, uint dwMilliseconds);

    /// <summary>
    /// Signals the event, which wakes threads blocked in WaitForSingleObject on it.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "SetEvent", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
	internal static extern global::Windows.Win32.Foundation.BOOL SetEvent(global::Windows.Win32.Foundation.HANDLE hEvent);

    /// <summary>
    /// Frequency is counts per second; elapsed seconds are the counter difference divided by it,
    /// e.g. 5,000,000 counts at 10,000,000 per second is 0.5 s.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "QueryPerformanceFrequency", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern unsafe global::Windows.Win32.Foundation.BOOL QueryPerformanceFrequency(long* lpFrequency);

    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "QueryPerformanceCounter", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern unsafe global::Windows.Win32.Foundation.BOOL QueryPerformanceCounter(long* lpPerformanceCount);

    /// <summary>
    /// Reports failure through the returned HRESULT rather than a saved last error; activation
    /// finishes later, the completion handler is notified, and GetActivateResult on the operation
    /// then gives the result and the interface.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("MMDevAPI.dll", EntryPoint = "ActivateAudioInterfaceAsync", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
	internal static extern unsafe global::Windows.Win32.Foundation.HRESULT ActivateAudioInterfaceAsync(global::Windows.Win32.Foundation.PCWSTR deviceInterfacePath, global::System.Guid* riid, in global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT activationParams, global::Windows.Win32.Media.Audio.IActivateAudioInterfaceCompletionHandler completionHandler, out global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Frees a BSTR; OptionalAttribute marks that the argument may be null.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("OLEAUT32.dll", EntryPoint = "SysFreeString", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	internal static extern void SysFreeString([global::System.Runtime.InteropServices.OptionalAttribute()] global::Windows.Win32.Foundation.BSTR bstrString);

    /// <summary>
    /// Sets how the window's content may be captured, per the WINDOW_DISPLAY_AFFINITY value; FALSE
    /// means failure, with the error code saved.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "SetWindowDisplayAffinity", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
	internal static extern global::Windows.Win32.Foundation.BOOL SetWindowDisplayAffinity(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_DISPLAY_AFFINITY dwAffinity);

	/// <inheritdoc cref="WaitForSingleObject(global::Windows.Win32.Foundation.HANDLE, uint)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
    [global::System.Runtime.CompilerServices.OverloadResolutionPriorityAttribute(1)]
    internal static global::Windows.Win32.Foundation.WAIT_EVENT WaitForSingleObject(global::System.Runtime.InteropServices.SafeHandle? hHandle, uint dwMilliseconds)
    {
        // Records whether DangerousAddRef succeeded, so finally releases only a reference that was
        // actually taken.
        bool hHandleAddRef = false;
        try
        {
            global::Windows.Win32.Foundation.HANDLE __local_hHandle;
            if (hHandle is not null)
            {
                // Raising the reference count keeps another thread from releasing the handle while
                // the native wait uses the raw value.
                hHandle.DangerousAddRef(ref hHandleAddRef);
                __local_hHandle = (global::Windows.Win32.Foundation.HANDLE)hHandle.DangerousGetHandle();
            }
            else
            {
                // Thrown inside try while the flag is still false, so finally releases nothing.
                throw new global::System.ArgumentNullException(nameof(hHandle));
            }
            return WaitForSingleObject(__local_hHandle, dwMilliseconds);
        }
        finally
        {
            if (hHandleAddRef)
                hHandle.DangerousRelease();
        }
    }

	/// <inheritdoc cref="SetEvent(global::Windows.Win32.Foundation.HANDLE)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
    [global::System.Runtime.CompilerServices.OverloadResolutionPriorityAttribute(1)]
    internal static global::Windows.Win32.Foundation.BOOL SetEvent(global::System.Runtime.InteropServices.SafeHandle? hEvent)
    {
        bool hEventAddRef = false;
        try
        {
            global::Windows.Win32.Foundation.HANDLE __local_hEvent;
            if (hEvent is not null)
            {
                // Same reason as in WaitForSingleObject: the raw handle must stay alive until
                // SetEvent returns.
                hEvent.DangerousAddRef(ref hEventAddRef);
                __local_hEvent = (global::Windows.Win32.Foundation.HANDLE)hEvent.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hEvent));
            }
            return SetEvent(__local_hEvent);
        }
        finally
        {
            // Balances the DangerousAddRef above; it is skipped if that call failed or was never
            // reached.
            if (hEventAddRef)
                hEvent.DangerousRelease();
        }
    }

	/// <inheritdoc cref="QueryPerformanceFrequency(long*)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
    [global::System.Runtime.CompilerServices.OverloadResolutionPriorityAttribute(1)]
    internal static unsafe global::Windows.Win32.Foundation.BOOL QueryPerformanceFrequency(out long lpFrequency)
    {
        // Pins the out variable so the native call writes straight into the caller's long;
        // OverloadResolutionPriority makes these overloads win over the pointer forms.
        fixed (long* plpFrequency = &lpFrequency)
            return QueryPerformanceFrequency(plpFrequency);
    }

	/// <inheritdoc cref="QueryPerformanceCounter(long*)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
    [global::System.Runtime.CompilerServices.OverloadResolutionPriorityAttribute(1)]
    internal static unsafe global::Windows.Win32.Foundation.BOOL QueryPerformanceCounter(out long lpPerformanceCount)
    {
        // The counter means something only as a difference between two readings, scaled by the
        // frequency.
        fixed (long* plpPerformanceCount = &lpPerformanceCount)
            return QueryPerformanceCounter(plpPerformanceCount);
    }
}
