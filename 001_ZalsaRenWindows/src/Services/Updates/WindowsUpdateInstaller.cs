/*
 * Starts a downloaded installer elevated through the Windows shell and turns each outcome into an
 * UpdateApplyResult. A missing file or an exception becomes Failed, a declined consent prompt
 * becomes Cancelled, and a started process becomes Applied with no restart left to the caller.
 * CanElevate reports beforehand whether the current user is, or can become, an administrator.
 * InstalledVersion reads the running version from the entry assembly. The logger is optional, and
 * every log call works without it.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Models.Updates;
using ZalsaRen.Library.Services.Updates;

namespace ZalsaRen.Windows.Services.Updates;

/// <summary>
/// Hands the downloaded installer over to Windows.
/// </summary>
/// <remarks>
/// <para>
/// <b>Elevation.</b> The installer is started with the "runas" verb, so Windows shows one consent
/// prompt for the update as a whole. 1223 is the error Windows returns when that prompt is
/// declined, and the only outcome in which this returns without having done anything.
/// </para>
/// </remarks>
public sealed class WindowsUpdateInstaller : IUpdateInstaller
{
	private readonly ILogger<WindowsUpdateInstaller>? _logger;

	public WindowsUpdateInstaller(ILogger<WindowsUpdateInstaller>? logger = null)
	{
		_logger = logger;
	}

	/// <summary>
	/// Windows error returned when the caller cancels an "runas" prompt; the only outcome
	/// in which handing over the download can legitimately do nothing.
	/// </summary>
	private const int ErrorCancelled = 1223;

	/// <inheritdoc />
	/// <remarks>
	/// Elevation is invoked with the "runas" verb rather than by requesting rights for the
	/// whole application; see the class documentation.
	/// </remarks>
	public bool CanElevate
	{
		get
		{
			// Any failure while reading the Windows identity is logged at debug level and answered
			// as false, so callers treat an unreadable identity as unable to elevate.
			try
			{
				using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
				var principal = new System.Security.Principal.WindowsPrincipal(identity);
				if (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
				{
					return true;
				}

				// Not elevated now: still able to elevate when the user belongs to the
				// built-in Administrators group.
				var administrators = new System.Security.Principal.SecurityIdentifier(
					System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
				// Groups can be null, and the == true comparison turns that null into false.
				return identity.Groups?.Any(group => group == administrators) == true
					|| identity.Claims.Any(claim =>
						claim.Type == System.Security.Claims.ClaimTypes.DenyOnlySid
						&& claim.Value == administrators.Value);
			}
			catch (Exception exception)
			{
				_logger?.LogDebug(exception, "UPDATE_ELEVATION_CHECK_FAILED");
				return false;
			}
		}
	}

	/// <inheritdoc />
	public UpdateApplyResult Apply(string installerPath)
	{
		// Checked up front so that a missing download gives a clear message rather than a shell
		// error.
		if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
		{
			return UpdateApplyResult.Failed("The downloaded update could not be found.");
		}

		// The "runas" verb only takes effect through the shell, so UseShellExecute must be true.
		// The switches are passed to the installer unchanged.
		var start = new ProcessStartInfo
		{
			FileName = installerPath,
			Arguments = "/SILENT /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
			UseShellExecute = true,
			Verb = "runas",
		};

		try
		{
			// Process.Start returns null when no new process was created, and that is reported as
			// a failure rather than a success.
			if (Process.Start(start) is null)
			{
				return UpdateApplyResult.Failed("The update installer could not be started.");
			}

			_logger?.LogInformation("UPDATE_INSTALLER_STARTED: {Path}", installerPath);
			return new UpdateApplyResult(Started: true, Declined: false,
				Reason: "The update is being installed. ZalsaRen will close and reopen.");
		}
		catch (System.ComponentModel.Win32Exception win32)
			when (win32.NativeErrorCode == ErrorCancelled)
		{
			// The filter matches only the cancel code. Any other Win32Exception falls through to
			// the general handler below and is reported as a failure.
			_logger?.LogInformation("UPDATE_ELEVATION_DECLINED");
			return UpdateApplyResult.Cancelled();
		}
		catch (Exception exception)
		{
			_logger?.LogWarning(exception, "UPDATE_INSTALLER_FAILED: {Path}", installerPath);
			return UpdateApplyResult.Failed("The update could not be installed: " + exception.Message);
		}
	}

	/// <summary>The version being run now, for the update dialog and for comparisons.</summary>
	public static ReleaseVersion InstalledVersion()
	{
		// GetEntryAssembly is null when there is no managed entry point. That case, like a missing
		// or unparsable version, yields ReleaseVersion.None rather than an exception.
		var assembly = Assembly.GetEntryAssembly();
		return ReleaseVersion.TryParse(assembly?.GetName().Version?.ToString(), out var version)
			? version
			: ReleaseVersion.None;
	}
}
