/*
 * Runs the built psrun executable as a child process and checks its exit code and standard output.
 * Script writes PowerShell text to a temporary file whose path goes after -script. Run starts
 * psrun, optionally with a replaced PATH, reads all its output, waits for it to exit and returns
 * both values.
 */
namespace PSRun.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using Xunit;

	// Each test starts the psrun that the build writes into src/, as a user does, and reads its
	// exit code and what it prints.
	public class PsrunTests
	{
		/// <summary>
		/// The psrun path is found by swapping the tests/PSRun.Tests segment of the test output
		/// directory for src, so .../tests/PSRun.Tests/bin/Debug/ becomes .../src/bin/Debug/psrun.
		/// </summary>
		static readonly string Psrun = Path.Combine(
			AppContext.BaseDirectory.Replace(Path.Combine("tests", "PSRun.Tests"), "src"), "psrun");

		static string Script(string text)
		{
			var file = Path.GetTempFileName();
			File.WriteAllText(file, text);
			return file;
		}

		// A path given replaces PATH for psrun and the PowerShell it starts.
		static (int Code, string Output) Run(string[] args, string path = null)
		{
			// Only standard output is redirected, so every message the tests assert on must be
			// printed there to be seen.
			var start = new ProcessStartInfo(Psrun, args) { RedirectStandardOutput = true };
			if (path != null)
			{
				start.Environment["PATH"] = path;
			}
			using (var process = Process.Start(start))
			{
				// Output is read to the end before WaitForExit, so a full output pipe cannot stall
				// psrun while the test waits.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		[Fact]
		public void HelpPrintsUsage()
		{
			var (code, output) = Run(new[] { "-help" });
			Assert.Equal(0, code);
			Assert.Contains("Usage: psrun[.exe] -script <file> [<args>]", output);
		}

		[Fact]
		public void RunsScriptWithItsArguments()
		{
			var script = Script("param($Name, $Greeting)\n\"$Greeting, $Name!\"\n");
			// "World wide" contains a space but must reach the script as one argument bound to
			// $Name.
			var (code, output) = Run(new[] { "-script", script, "World wide", "Hi" });
			Assert.Equal(0, code);
			Assert.Contains("Hi, World wide!", output);
		}

		[Fact]
		public void PassesOtherArgumentsToPowerShellAheadOfCommand()
		{
			var script = Script("[Environment]::GetCommandLineArgs()\n\"arg=$args\"\n");
			var (code, output) = Run(new[] { "-NoProfile", "-script", script, "a", "-NonInteractive" });
			var lines = output.Split('\n');
			// GetCommandLineArgs prints one argument per line, so a switch placed before
			// "-command" was handed to PowerShell itself.
			var command = Array.IndexOf(lines, "-command");
			Assert.Equal(0, code);
			Assert.InRange(Array.IndexOf(lines, "-NoProfile"), 0, command);
			Assert.InRange(Array.IndexOf(lines, "-NonInteractive"), 0, command);
			// With "arg=a", $args holds only "a", which shows that -NonInteractive, given after
			// the script, did not reach the script.
			Assert.Contains("arg=a", lines);
		}

		[Fact]
		public void PointsPowerShellAtActivationConfig()
		{
			var script = Script(
				"[IO.File]::ReadAllText([IO.Path]::Combine($env:COMPLUS_ApplicationMigrationRuntimeActivationConfigPath, 'powershell.exe.activation_config'))\n");
			var (code, output) = Run(new[] { "-script", script });
			Assert.Equal(0, code);
			Assert.Contains("useLegacyV2RuntimeActivationPolicy='true'", output);
			Assert.Contains("<supportedRuntime version='v4.0.30319'/>", output);
		}

		[Theory]
		[InlineData(new string[0], "The required '-script' argument is missing")]
		[InlineData(new[] { "-script" }, "Script file name missing.")]
		[InlineData(new[] { "-command", "x", "-file", "y" }, "The '-command' argument is not allowed.", "The '-file' argument is not allowed.")]
		[InlineData(new[] { "-script", "missing.ps1" }, "Failed to load the script", "\nException: ")]
		public void ReportsCommandLineAndScriptErrors(string[] args, params string[] messages)
		{
			var (code, output) = Run(args);
			Assert.Equal(1, code);
			Assert.All(messages, message => Assert.Contains(message, output));
		}

		[Fact]
		public void ReportsPowerShellNotFound()
		{
			// PATH is narrowed to /usr/bin:/bin so that psrun's search for PowerShell is expected
			// to fail before the script runs.
			var (code, output) = Run(new[] { "-script", Script("'unreached'") }, "/usr/bin:/bin");
			Assert.Equal(1, code);
			Assert.Contains("Failed to launch powershell\nException: ", output);
		}
	}
}
