/*
 * Runs a PowerShell script by launching powershell.exe with the script's text inlined. Run sorts
 * the arguments into PowerShell's own switches, the script path and the script's quoted arguments,
 * then reads the script and escapes its double quotes. It writes an activation config file into an
 * ActivationConfig folder beside this executable, points powershell.exe at that folder through an
 * environment variable, and waits for it to exit. Every failure goes through OnError, which opens
 * a console only when there is something to print and returns exit code 1.
 */
namespace PSRun
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Runtime.InteropServices;

	class Program
	{
		const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
		bool _silent = false;
		string _scriptFileName = null;
		string _errorMessage = null;
		bool _isConsole;
		DirectoryInfo _activationFolder;

		[DllImport("kernel32")]
		static extern bool AllocConsole();

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool AttachConsole(uint dwProcessId);

		/// <summary>
		/// Returns args[ix] and advances ix, or returns null once the arguments run out. With
		/// valueOnly, an argument starting with '-' is left unconsumed and null is returned, so the
		/// outer loop reads it as the next switch. For "-script a.ps1 x -NoProfile", this reads
		/// "a.ps1", then "x", then stops at "-NoProfile".
		/// </summary>
		static string ParseArgs(string[] args, ref int ix, bool valueOnly=false)
		{
			if (ix >= args.Length)
			{
				return null; // Out of arguments.
			}
			var arg = args[ix];

			if (valueOnly != false && arg.Length > 0 && arg[0] == '-')
			{
				return null; // Found next '-' command. No value.
			}
			++ix;
			return arg;
		}

		bool IsCommand(string arg) => arg != null && arg[0] == '-';
	

		/// <summary>
		/// Attaches to the parent's console, or creates a new one if that fails. _isConsole makes
		/// this happen at most once.
		/// </summary>
		bool ShowConsole()
		{
			if (!_isConsole && !_silent)
			{
				// Attach to standard output or allocate one.
				if (!AttachConsole(ATTACH_PARENT_PROCESS))
				{
					AllocConsole();
				}
				_isConsole = true;
			}
			return _isConsole;
		}
	
		/// <summary>
		/// Returns 1 so that callers can pass it straight back as the process exit code.
		/// </summary>
		int OnError(string msg, Exception ex=null)
		{
			if (ShowConsole())
			{
				// Show error messages...
				if (msg != null)
				{
					Console.WriteLine(msg);
				}
				if (ex != null)
				{
					Console.WriteLine("Exception: " + ex.Message);
				}
			}
			return 1;
		}

		void Escape(string str)
		{
		}

		void ShowHelp()
		{
			Console.WriteLine("\nUsage: psrun[.exe] -script <file> [<args>]");
			Console.WriteLine("\nNote: powershell.exe command line arguments are supported.");
			Console.WriteLine();
		}

		// Actual application entry point.
		[STAThread]
		static int Main(string[] args)
		{
			var program = new Program();
			try
			{
				// Any exception that escapes Run still ends in exit code 1.
				return program.Run(args);
			}
			catch (Exception ex)
			{
				return program.OnError("Unexpected exception.", ex);
			}
		}

		int Run(string[] args)
		{
			string scriptArgs = "";
			int ix = 0;
			string powerShellArgs = "";
			string powerShellStub = "";
			for (var arg = ParseArgs(args, ref ix); arg != null; arg = ParseArgs(args, ref ix))
			{
				switch (arg)
				{
					case "-script":
						{
							_scriptFileName = ParseArgs(args, ref ix, true);
							if (_scriptFileName == null)
							{
								// _errorMessage starts as null, and += on a null string
								// concatenates as if it were empty. Messages therefore pile up,
								// and any non-null value marks a failure.
								_errorMessage += "Script file name missing.\n";
							}
							// Combine all remaining arguments for the PowerShell script.
							for (var script = ParseArgs(args, ref ix, true); script != null; script = ParseArgs(args, ref ix, true))
							{
								scriptArgs += " \"" + script + "\"";
							}
						}
						break;

					// Arguments we do not allow to override.
					case "-command":
						_errorMessage += "The '-command' argument is not allowed.";
						break;
					case "-file":
						_errorMessage += "The '-file' argument is not allowed.";
						break;

					// Help and diagnostics.
					case "-help":
					case "/help":
					case "/?":
					case "-h":
						ShowHelp();
						// Help returns 0 at once, before any gathered errors are checked.
						return 0;

					// Everything else is passed to PowerShell.
					default:
						powerShellArgs += " ";
						powerShellArgs += arg;
						break;
				}
			}

			// Handle errors.
			if (_errorMessage != null)
			{
				// An error message has been built.
				return OnError(_errorMessage);
			}

			// Did the parser find a script?
			if (_scriptFileName == null)
			{
				return OnError("The required '-script' argument is missing");
			}

			try
			{
				var script_text = File.ReadAllLines(_scriptFileName);
				foreach (var line in script_text)
				{
					// Escaping each quote as \" keeps the script intact inside the quoted -command
					// argument. The lines are rejoined with \n.
					powerShellStub += line.Replace("\"", "\\\"") + "\n";
				}
			}
			catch (Exception ex)
			{
				return OnError("Failed to load the script", ex);
			}

			// Create a .config file for .NET 4.0 activation.
			var activationFolder = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "ActivationConfig");
			try
			{
				_activationFolder = Directory.CreateDirectory(activationFolder);
				using (var stream = File.CreateText(Path.Combine(activationFolder, "powershell.exe.activation_config")))
				{
					stream.WriteLine("<?xml version='1.0'?>");
					stream.WriteLine("<configuration>");
					stream.WriteLine("<startup useLegacyV2RuntimeActivationPolicy='true'>");
					stream.WriteLine("<supportedRuntime version='v4.0.30319'/>");
					stream.WriteLine("<supportedRuntime version='v2.0.50727'/>");
					stream.WriteLine("</startup>");
					stream.WriteLine("</configuration>");
				}
			}
			catch (Exception ex)
			{
				return OnError("Failed to create the .activation_config file.", ex);
			}

			// Launch powershell.exe
			// Using -command for the entire script as -encodedCommand does not support args.
			scriptArgs = scriptArgs.Replace("\"", "\\\"");
			var process_start = new ProcessStartInfo();
			process_start.EnvironmentVariables.Add("COMPLUS_ApplicationMigrationRuntimeActivationConfigPath", activationFolder);
			process_start.FileName = "powershell.exe";
			process_start.Arguments =
				powerShellArgs + " -command \"& { " + powerShellStub + " } " + scriptArgs + " \"\n";
			process_start.UseShellExecute = false;
			process_start.CreateNoWindow = _silent;
			try
			{
				var process = Process.Start(process_start);
				process.WaitForExit();
			}
			catch (Exception ex)
			{
				return OnError("Failed to launch powershell", ex);
			}
			// Returns 0 after PowerShell exits, whatever PowerShell's own exit code was.
			return 0;
		}
	}
}
