using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using BelroTra.Properties;

namespace BelroTra.Installer;

/// <summary>
/// Defines the <see cref="BelroTraComponent" />
/// </summary>
sealed class BelroTraComponent: InstallerComponent
{
	/// <summary>
	/// Held weakly so the component can still be collected; the latest constructed instance
	/// replaces any earlier one.
	/// </summary>
	private static WeakReference<BelroTraComponent> instanceRef_;

	public static BelroTraComponent Instance
	{
		get
		{
			if ((instanceRef_ != null) && (instanceRef_.TryGetTarget(out BelroTraComponent thisRef)))
			{
				return thisRef;
			}
			
			// Thrown when no instance was ever constructed or the last one has been collected, so
			// every static helper below needs a live component.
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="BelroTraComponent"/> class.
	/// </summary>
	/// <param name="installer">The <see cref="IInstaller"/></param>
	public BelroTraComponent(IInstaller installer) : base(installer)
	{
		instanceRef_ = new WeakReference<BelroTraComponent>(this);
	}

	/// <summary>
	/// The GetFlags.
	/// </summary>
	/// <returns>The <see cref="InstallerFlags"/>.</returns>
	protected override InstallerFlags GetFlags()
	{
		return (InstallerFlags.RestartRequired);
	}

	private const string MyProcessName = "BelroTra.NET";

	/// <summary>
	/// The GetProcessName.
	/// </summary>
	/// <returns>The <see cref="string"/>.</returns>
	protected override string GetProcessName()
	{
		return (MyProcessName);
	}

	private const string MyFileName = "BelroTra.NET.exe";

	/// <summary>
	/// The GetUniversalKey.
	/// </summary>
	/// <returns>The <see cref="string"/>.</returns>
	protected override string GetUniversalKey()
	{
		return (MyFileName);
	}

	/// <summary>
	/// The Start.
	/// </summary>
	/// <param name="solutionPath">The solutionPath<see cref="string"/>.</param>
	/// <param name="devDrivers">The devDrivers<see cref="bool"/>.</param>
	/// <param name="cloneDrivers">The cloneDrivers<see cref="bool"/>.</param>
	/// <returns>The <see cref="Process"/>.</returns>
	public static Process Start(string solutionPath = null, bool devDrivers = false, bool cloneDrivers = false)
	{
		// Flags come first, then the quoted solution path, each separated by one space, e.g.
		// "--dev-drivers \"C:\\x.nsln\"".
		var arguments = new System.Text.StringBuilder();
		if (devDrivers)
		{
			arguments.Append("--dev-drivers");
		}

		if (cloneDrivers)
		{
			if (arguments.Length != 0)
			{
				arguments.Append(' ');
			}

			arguments.Append("--clone-drivers");
		}

		// A null or empty path adds no argument, so the new process starts without a solution.
		if ((solutionPath!= null) && (solutionPath.Length != 0))
		{
			if (arguments.Length != 0)
			{
				arguments.Append(' ');
			}

			// Quoted so a path with spaces arrives as one argument; a path already containing
			// quotes is not escaped.
			arguments.Append('"').Append(solutionPath).Append('"');
		}

		// An empty builder passes null rather than an empty string.
		return (arguments.Length != 0) ? Instance.StartProcess(arguments.ToString()) : Instance.StartProcess(null);
	}

	/// <summary>
	/// The Restart.
	/// </summary>
	/// <param name="protectSolution">The protectSolution<see cref="bool"/>.</param>
	/// <param name="devDrivers">The devDrivers<see cref="bool"/>.</param>
	/// <param name="cloneDrivers">The cloneDrivers<see cref="bool"/>.</param>
	public static void Restart(bool protectSolution = true, bool devDrivers = false, bool cloneDrivers = false)
	{
		// Returning here leaves the current process running and the solution untouched.
		if (protectSolution && (!ProtectSolutionFromRestart()))
		{
			return;
		}

		var mvm = Instance.installer_.GetMVM();
		var solution = mvm.Solution;
		// Read before disposing the archive, since the path comes from it.
		var solutionPath = solution?.Archive.Info.SolutionFile.AbsolutePath;
		if (solution != null)
		{
			solution.Archive.Dispose();
			// The one-second pause runs after the archive is released, before the new process is
			// started and may open the same solution.
			Thread.Sleep(TimeSpan.FromSeconds(1));
		}
		
		// Exit only once a new process exists; otherwise this process keeps running with the
		// disposed solution detached.
		if (Start(solutionPath, devDrivers, cloneDrivers) != null)
		{
			Environment.Exit(0);
		}
		else
		{
			mvm.Solution = null;
		}
	}

	/// <summary>
	/// The ProtectSolutionFromRestart.
	/// </summary>
	/// <returns>The <see cref="bool"/></returns>
	public static bool ProtectSolutionFromRestart()
	{
		var solution = Instance.installer_.GetSolution();
		// No solution or no unsaved changes means nothing to lose, so restarting may go ahead.
		if ((solution == null) || (!solution.IsDirty))
		{
			return true;
		}
		
		MessageBoxResult res = MessageBox.Show("Solution contains unsaved changes, save before restarting?", "BelroTra™.NET", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
		if (res == MessageBoxResult.Yes)
		{
			solution.Archive.Save(solution, false);
			// The save may leave the solution dirty, which is treated as a refusal to restart.
			return !solution.IsDirty;
		}
		
		// No allows restarting without saving; Cancel or closing the box refuses.
		return (res == MessageBoxResult.No);
	}
	
	/// <summary>
	/// The DoRestart.
	/// </summary>
	/// <returns>The <see cref="bool"/>.</returns>
	public override bool DoRestart()
	{
		// The user is asked about unsaved work before other processes are closed, so cancelling
		// closes nothing.
		if ((!ProtectSolutionFromRestart()) || (!CloseProcesses(GetOtherProcesses().ToList())))
		{
			return false;	// false ==> do not restart, user abort before we start
		}
		
		// Restart skips the save prompt here since it was already answered, and exits the process
		// on success.
		Restart(false);
		return false;
	}
}
