using System.Security.Cryptography;

using Microsoft.Win32;

namespace DalneRen.GameLibrary.Core.Diagnostics;

/// <summary>
/// <c>deviceId = SHA256(machineGuid + userName)</c>, truncated to 32 hex
/// characters. Stable per installation+account, survives reboots; never a hardware serial —
/// nothing that identifies the actual machine beyond "this Windows install + this user".
/// </summary>
/// <remarks>
/// MachineGuid is Windows's own notion of a stable per-install identity: set once at
/// OS install, readable by any user without elevation. Deliberately not an SMBIOS / WMI
/// read — those need WMI interop, are wrong or absent under most VMs and remote
/// desktop sessions, and MachineGuid already has exactly the survives-reboots,
/// unique-per-install properties needed here.
/// </remarks>
public static class DeviceId
{
	private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
	private const string MachineGuidValue = "MachineGuid";

	/// <summary>
	/// "Truncated to 32 hex characters" — i.e. the first 32 of SHA256's 64 hex characters.
	/// </summary>
	private const int IdLength = 32;

	/// <summary>
	/// Derives the device id from already-read inputs. Exposed separately from
	/// <see cref="ForThisMachine"/> so the derivation is unit-testable without depending on
	/// the test machine's real MachineGuid/username.
	/// </summary>
	/// <remarks>
	/// The id is the first 32 hex chars (lowercase) of SHA256 over the UTF-8 bytes of the
	/// machine GUID + U+0000 + the user name (after the trim+lowercase normalization) — the NUL
	/// separator is what keeps ("ab","c") and ("a","bc") from colliding. Equal inputs give
	/// equal ids; the normalization means case/whitespace differences in the inputs do not
	/// produce a different id for what is logically the same install and user.
	/// </remarks>
	public static string Compute(string machineGuid, string userName)
	{
		ArgumentNullException.ThrowIfNull(machineGuid);
		ArgumentNullException.ThrowIfNull(userName);

		// Both parts get the same trim and invariant lowercasing, including the fallback string,
		// so the machine's culture never changes the id.
		var material = machineGuid.Trim().ToLowerInvariant() + "\0" + userName.Trim().ToLowerInvariant();
		var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
		// Convert.ToHexString emits uppercase, hence the final lowercasing; 32 hex characters keep
		// 16 of the 32 hash bytes.
		return Convert.ToHexString(hash)[..IdLength].ToLowerInvariant();
	}

	/// <summary>
	/// The deviceId for this Windows install + the currently logged-in account. Falls
	/// back to the machine name when MachineGuid can't be read (rare — stripped-down servers,
	/// restricted profiles); logged at warning when that fallback engages, because the result
	/// is then per-hostname-and-reinstall-fragile rather than genuinely install-stable.
	/// </summary>
	public static string ForThisMachine(ILogger? logger = null)
	{
		// A no-op logger lets the fallback path log without null checks.
		var log = logger ?? NullLogger.Instance;

		var machineGuid = TryReadMachineGuid();
		// Every read failure, including a blank value, lands here, so Compute always receives a
		// non-blank machine part.
		if (machineGuid is null)
		{
			// Reached when MachineGuid genuinely can't be read (restricted profiles, stripped
			// servers). Look for "fallback:" to confirm it was this safety net firing.
			machineGuid = $"fallback:{Environment.MachineName}:{Environment.UserDomainName}";
			log.Warning("device", "could not read MachineGuid; using a machine-name fallback, so this deviceId is less stable across OS reinstalls");
		}

		// Pinned to the CURRENT Windows account: per-account, not per-login-session — a second
		// active RDP session under the same account resolves to the same name; a different
		// account on the same machine does not.
		return Compute(machineGuid, Environment.UserName);
	}

	/// <summary>
	/// Returns null (not a default/empty string) when the key is absent, unreadable, or the
	/// value is missing/blank.
	/// </summary>
	private static string? TryReadMachineGuid()
	{
		try
		{
			// Explicit 64-bit registry view rather than OpenSubKey's default, so the value is
			// read from the same place regardless of the process's bitness.
			using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			// OpenSubKey returns null for a missing key, and the as-cast yields null for a
			// non-string value; both end as null below.
			using var cryptography = localMachine.OpenSubKey(CryptographyKey);
			var value = cryptography?.GetValue(MachineGuidValue) as string;
			// A blank value counts as unreadable, so it takes the fallback instead of hashing an
			// empty GUID.
			return string.IsNullOrWhiteSpace(value) ? null : value;
		}
		catch (Exception)
		{
			// Permissions/policy/a removed key — never let identity derivation throw out of the caller.
			return null;
		}
	}
}
