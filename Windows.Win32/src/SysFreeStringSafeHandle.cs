/*
 * Owns a BSTR pointer and frees it with SysFreeString when the SafeHandle is released, but only if
 * ownsHandle is true.
 */
namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal class SysFreeStringSafeHandle : global::System.Runtime.InteropServices.SafeHandle
{
    /// <summary>
    /// Zero is the stored value until SetHandle replaces it.
    /// </summary>
    private static readonly global::System.IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(value: 0);

    internal SysFreeStringSafeHandle() : base(INVALID_HANDLE_VALUE, true)
    {
    }

    internal SysFreeStringSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true) : base(INVALID_HANDLE_VALUE, ownsHandle)
    {
        this.SetHandle(preexistingHandle);
    }

    /// <summary>
    /// Always false, so ReleaseHandle runs whatever the stored value is, including zero.
    /// </summary>
    public override bool IsInvalid => false;

    protected override bool ReleaseHandle()
    {
        PInvoke.SysFreeString((global::Windows.Win32.Foundation.BSTR)this.handle);
        return true;
    }
}
