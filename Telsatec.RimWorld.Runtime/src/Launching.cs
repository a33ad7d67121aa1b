/*
 * Finds processes running from a game root, tells Unity crash handlers in that root apart from the
 * game itself, and clears leftover crash handlers before a profile may be changed. ReconcileAsync
 * refuses while anything but a crash handler runs and ties each handler to a recorded session. It
 * then waits out a ten-second quiet window, capturing the process list again every second. Each
 * remaining candidate is rechecked and terminated through IProfileProcesses, and a final capture
 * must come back empty. Any process that cannot be attributed with certainty aborts with a
 * RuntimeException.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

public sealed record ExternalInstallation(string Id, string Name, string ExecutablePath);

public sealed record ProfileProcessStatus(bool GameRunning, int CrashHandlers);

/// <summary>
/// Record equality compares all four fields, so the reconciler's Contains checks catch a reused
/// PID, a new start time or a changed path.
/// </summary>
internal sealed record ProfileProcess(int Pid, DateTimeOffset StartedUtc, string Path, bool CrashHandler);

internal sealed class SystemProfileProcesses : IProfileProcesses
{
	public IReadOnlyList<ProfileProcess> Capture(string gameRoot)
	{
		var result = new List<ProfileProcess>();
		var processes = Process.GetProcesses();
		try
		{
			foreach (var process in processes)
			{
				try
				{
					// Reading MainModule can throw for processes that cannot be inspected; those,
					// and live processes with no path, go to CheckUncertain rather than being
					// skipped.
					var path = process.MainModule?.FileName;
					if (path != null && SafeFiles.IsWithin(gameRoot, path) &&
						!process.HasExited)
					{
						result.Add(new(process.Id, process.StartTime.ToUniversalTime(), path,
							IsCrashHandler(gameRoot, path)));
					}
					else if (path == null && !process.HasExited)
					{
						CheckUncertain(process);
					}
				}
				catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or
					NotSupportedException)
				{
					CheckUncertain(process);
				}
			}
		}
		finally
		{
			// Each Process from GetProcesses is disposed here, even when CheckUncertain throws
			// partway through the loop.
			foreach (var process in processes)
			{
				process.Dispose();
			}
		}
		return result;
	}
	/// <summary>
	/// Matches only an executable directly in the game root named UnityCrashHandler64.exe or
	/// UnityCrashHandler32.exe; root\Data\UnityCrashHandler64.exe does not match.
	/// </summary>
	internal static bool IsCrashHandler(string gameRoot, string path) =>
		string.Equals(SafeFiles.Canonical(Path.GetDirectoryName(path)!), SafeFiles.Canonical(gameRoot),
			SafeFiles.PathComparison) &&
		(string.Equals(Path.GetFileName(path), "UnityCrashHandler64.exe", SafeFiles.PathComparison) ||
			string.Equals(Path.GetFileName(path), "UnityCrashHandler32.exe", SafeFiles.PathComparison));
	/// <summary>
	/// Keeps an unreadable path from counting as absent. It skips the listed launcher names and
	/// throws if a live process name hints at the game, an arbiter or a crash handler. An
	/// InvalidOperationException from reading the name or exit state is ignored.
	/// </summary>
	private static void CheckUncertain(Process process)
	{
		try
		{
			var name = process.ProcessName;
			if (name is "Telsatec.RimWorld.Launcher" or "Telsatec.RimWorld.Launcher.Updater" or "RimWorldManager.App")
			{
				return;
			}
			if ((name.Contains("RimWorld", StringComparison.OrdinalIgnoreCase) ||
					name.Contains("Arbiter", StringComparison.OrdinalIgnoreCase) ||
					name.StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase)) &&
				!process.HasExited)
			{
				throw new RuntimeException("ProfileProcessUncertain",
					"Ein Spiel- oder Crashhandlerprozess kann nicht sicher zugeordnet werden. Änderung wird zurückgestellt.");
			}
		}
		catch (InvalidOperationException)
		{
		}
	}
	public async Task TerminateAsync(ProfileProcess expected, CancellationToken token)
	{
		Process process;
		try
		{
			// A PID that no longer exists throws ArgumentException and is treated as already gone.
			process = Process.GetProcessById(expected.Pid);
		}
		catch (ArgumentException)
		{
			return;
		}
		using (process)
		{
			_ = process.SafeHandle;
			if (process.HasExited)
			{
				return;
			}
			// Start time and executable path must both match the captured snapshot, so a PID
			// reused by another program is not killed.
			if (new DateTimeOffset(process.StartTime.ToUniversalTime()) != expected.StartedUtc ||
				!string.Equals(process.MainModule?.FileName, expected.Path, SafeFiles.PathComparison))
			{
				throw new RuntimeException("ProfileProcessUncertain",
					"Die Crashhandler-Prozessidentität hat sich geändert. Es wurde kein Prozess beendet.");
			}
			token.ThrowIfCancellationRequested();
			process.Kill();
			// Waits at most three seconds after Kill. A timeout becomes ProfileCrashHandler, while
			// the caller's own cancellation propagates unchanged.
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
			deadline.CancelAfter(TimeSpan.FromSeconds(3));
			try { await process.WaitForExitAsync(deadline.Token); }
			catch (OperationCanceledException) when (!token.IsCancellationRequested)
			{
				throw new RuntimeException("ProfileCrashHandler",
					"Der verbliebene Unity-Crashhandler wurde noch nicht beendet. Das Profil bleibt gesperrt.");
			}
		}
	}
}

internal sealed class ProfileProcessReconciler
{
	private readonly IProfileProcesses processes;
	private readonly TimeProvider time;
	public ProfileProcessReconciler(IProfileProcesses processes, TimeProvider? clock = null)
	{
		this.processes = processes;
		time = clock ?? TimeProvider.System;
	}
	internal IReadOnlyList<ProfileProcess> Capture(string game) => processes.Capture(game);
	/// <summary>
	/// Returns 0 when nothing runs from the game root. Otherwise it returns the number of crash
	/// handlers found at the start, all of which are gone once it succeeds.
	/// </summary>
	internal async Task<int> ReconcileAsync(string game, IReadOnlyList<Session> sessions,
		CancellationToken token, IProgress<OperationProgress>? progress)
	{
		var current = Capture(game);
		if (current.Any(p => !p.CrashHandler))
		{
			throw new RuntimeException("ProfileRunning",
				"Dieses Profil läuft. Änderungen sind erst nach Ende der gesamten Spielsitzung möglich.");
		}
		if (current.Count == 0) { return 0; }
		var candidates = current.ToArray();
		foreach (var candidate in candidates) { RequireRecorded(game, candidate, sessions); }
		progress?.Report(new("Verbliebener Unity-Crashhandler · Multiplayer-Neustartfrist abwarten"));
		// Time comes from the injected TimeProvider. With one-second delays, about ten captures
		// run, and each must contain only original candidates.
		var quietSince = time.GetTimestamp();
		while (time.GetElapsedTime(quietSince) < TimeSpan.FromSeconds(10))
		{
			await Task.Delay(TimeSpan.FromSeconds(1), time, token);
			current = Capture(game);
			RequireQuietCandidates(current, candidates);
		}
		foreach (var candidate in candidates)
		{
			token.ThrowIfCancellationRequested();
			current = Capture(game);
			RequireQuietCandidates(current, candidates);
			// A candidate that already exited is skipped. Its session record and path links are
			// rechecked just before termination.
			if (!current.Contains(candidate)) { continue; }
			RequireRecorded(game, candidate, sessions);
			SafeFiles.RejectLinks(candidate.Path);
			progress?.Report(new("Verbliebener Unity-Crashhandler wird beendet", candidate.Path));
			try
			{
				await processes.TerminateAsync(candidate, token);
			}
			catch (Exception exception) when (exception is Win32Exception or UnauthorizedAccessException or
				InvalidOperationException)
			{
				throw new RuntimeException("ProfileCrashHandler",
					"Der eindeutig zugeordnete Unity-Crashhandler konnte nicht beendet werden. Das Profil bleibt gesperrt.", exception);
			}
		}
		current = Capture(game);
		RequireQuietCandidates(current, candidates);
		if (current.Count != 0)
		{
			throw new RuntimeException("ProfileCrashHandler",
				"Ein verbliebener Unity-Crashhandler blockiert weiterhin das Profil.");
		}
		return candidates.Length;
	}
	/// <summary>
	/// Accepts only a subset of the original candidates. A non-crash-handler means play resumed,
	/// and an unequal process, such as the same PID with a new start time, cannot be attributed.
	/// </summary>
	private static void RequireQuietCandidates(IReadOnlyList<ProfileProcess> current,
		IReadOnlyList<ProfileProcess> original)
	{
		if (current.Any(process => !process.CrashHandler))
		{
			throw new RuntimeException("ProfileRunning",
				"Das Spiel oder ein Multiplayer-Arbiter ist wieder aktiv. Der Crashhandler bleibt erhalten.");
		}
		if (current.Any(process => !original.Contains(process)))
		{
			throw new RuntimeException("ProfileProcessUncertain",
				"Die Prozesszuordnung hat sich während der Wartefrist geändert. Bereinigung zurückgestellt.");
		}
	}
	/// <summary>
	/// Passes only if some session lists the same PID and start time with evidence
	/// SameProfileDuringSessionLease or LauncherStart, and an executable resolving to the
	/// candidate's path. A session whose Processes is null never matches because of the == true
	/// check.
	/// </summary>
	private static void RequireRecorded(string game, ProfileProcess candidate, IReadOnlyList<Session> sessions)
	{
		if (!candidate.CrashHandler || !SystemProfileProcesses.IsCrashHandler(game, candidate.Path) ||
			!sessions.Any(s => s.Processes?.Any(p => p.Pid == candidate.Pid && p.StartedUtc == candidate.StartedUtc &&
				p.Evidence is "SameProfileDuringSessionLease" or "LauncherStart" &&
				string.Equals(SafeFiles.Resolve(game, p.ExecutableRelativePath), candidate.Path,
					SafeFiles.PathComparison)) == true))
		{
			throw new RuntimeException("ProfileProcessUncertain",
				"Der verbliebene Unity-Crashhandler ist keiner aufgezeichneten Sitzung eindeutig zugeordnet. Das Profil bleibt gesperrt.");
		}
	}
}
