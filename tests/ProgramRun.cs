/*
 * Starts a program or tool with the given arguments, environment and standard input, then waits
 * for it to end and returns its exit code with everything it printed. Start runs a program from
 * the test output folder through mono, and TemporaryFolder gives each caller a new empty folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts one of the programs under Mono as its README says and collects what it printed.
    /// </summary>
    internal sealed class ProgramRun
    {
        public int ExitCode;
        public string Output;

        public static ProgramRun Start(string program, string arguments, IDictionary<string, string> environment = null, string input = null)
        {
            return Tool("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments, environment, input);
        }

        public static ProgramRun Tool(string tool, string arguments, IDictionary<string, string> environment = null, string input = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // This is set for every process, tools included, and a caller's environment is applied
            // afterwards and can override it.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> variable in environment)
                {
                    startInfo.EnvironmentVariables[variable.Key] = variable.Value;
                }
            }
            using (Process process = Process.Start(startInfo))
            {
                // Standard error is drained in the background before input is written, so a child
                // that fills the error pipe cannot block while standard output is read to its end.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input ?? string.Empty);
                // Closing input tells the child that input has ended, even when none was given and
                // an empty string was written.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Output holds all of standard output followed by all of standard error, not
                // interleaved.
                return new ProgramRun { ExitCode = process.ExitCode, Output = output + error.Result };
            }
        }

        public static string TemporaryFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
