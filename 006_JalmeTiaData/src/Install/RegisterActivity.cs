using JalmeTia.Core.Install;
using JalmeTia.Data.Install;

namespace JalmeTia.Data.Install;

/// <summary>
/// Asks the operating system whether a register program is using the files, and holds it off while an update
/// takes the files.
///
/// A running register keeps the file handles it opened, so a swap under it either finds a file in use or
/// leaves a tree that is half one version and half the next.
///
/// Two questions. <c>Process.GetProcessesByName</c> catches the obvious: the register is open.
/// <c>Global\…</c> named mutexes catch a register that the first question misses. Holding the mutex also keeps
/// a register from opening while the update runs.
/// </summary>
public sealed class RegisterActivity : IRegisterActivity
{
	/// The two executables a register may run as.
	public static IReadOnlyList<string> ProcessNames { get; } = [Path.GetFileNameWithoutExtension("JalmeTia.App.exe"), Path.GetFileNameWithoutExtension("LordaRexPos.App.exe")];

	/// Both names, in the global namespace, so a register open in another session is seen too.
	public static IReadOnlyList<string> Prefixes { get; } = ["Global\\JalmeTia-", "Global\\GALBERIX-Mall-Manager-"];

	public IDisposable? Hold(IReadOnlyList<string> folders, out string why)
	{
		ArgumentNullException.ThrowIfNull(folders);

		// Checked before any mutex is taken, so a running register is refused without holding
		// anything.
		foreach (var name in ProcessNames)
		{
			// GetProcessesByName hands back a Process per match; each is disposed once counted.
			var open = System.Diagnostics.Process.GetProcessesByName(name);
			// The count is read before disposal; the Process objects are not used after.
			var running = open.Length;
			foreach (var process in open) process.Dispose();

			if (running > 0)
			{
				why = $"{name} is running on this computer";
				return null;
			}
		}

		var guards = new List<InstanceGuard>();

		// Every folder takes a mutex under both prefixes; with two folders that is four guards.
		foreach (var folder in folders)
			foreach (var prefix in Prefixes)
			{
				var guard = InstanceGuard.TryTake(folder, prefix);

				if (guard is null)
				{
					// One failure releases what was already taken, so a refused hold leaves no
					// mutex behind.
					foreach (var held in guards) held.Dispose();
					why = $"a register program is open on {folder}";
					return null;
				}

				guards.Add(guard);
			}

		why = string.Empty;
		return new Held(guards);
	}

	/// One object whose Dispose hands every mutex back, so the caller holds a single disposable and cannot forget one.
	private sealed class Held(List<InstanceGuard> guards) : IDisposable
	{
		public void Dispose()
		{
			foreach (var guard in guards) guard.Dispose();
			// Cleared after release, so a second Dispose finds nothing to hand back again.
			guards.Clear();
		}
	}
}
