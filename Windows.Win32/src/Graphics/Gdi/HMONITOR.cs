/*
 * Wraps a display-monitor handle as a pointer-sized value, comparing handles by value and
 * converting implicitly to nint and explicitly from it.
 */
namespace Windows.Win32.Graphics.Gdi;

#pragma warning disable CS1591

/// <summary>A handle to a display monitor.</summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly partial struct HMONITOR : global::System.IEquatable<global::Windows.Win32.Graphics.Gdi.HMONITOR>
{
	/// <summary>
	/// MonitorFromWindow with MONITOR_DEFAULTTONULL returns a zero handle when the window lies on
	/// no monitor, so a zero Value means none.
	/// </summary>
	internal readonly nint Value;

	internal HMONITOR(nint value) => this.Value = value;

	public static implicit operator nint(global::Windows.Win32.Graphics.Gdi.HMONITOR value) => value.Value;

	/// <summary>
	/// Explicit, so an arbitrary nint only becomes a monitor handle through a visible cast.
	/// </summary>
	public static explicit operator global::Windows.Win32.Graphics.Gdi.HMONITOR(nint value) => new global::Windows.Win32.Graphics.Gdi.HMONITOR(value);

	public static bool operator ==(global::Windows.Win32.Graphics.Gdi.HMONITOR left, global::Windows.Win32.Graphics.Gdi.HMONITOR right) => left.Value == right.Value;

	public static bool operator !=(global::Windows.Win32.Graphics.Gdi.HMONITOR left, global::Windows.Win32.Graphics.Gdi.HMONITOR right) => !(left == right);

	public bool Equals(global::Windows.Win32.Graphics.Gdi.HMONITOR other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Graphics.Gdi.HMONITOR other && this.Equals(other);

	public override int GetHashCode() => this.Value.GetHashCode();
}
