using System.Diagnostics;

namespace SecondScreen.Services
{
    public static class ShellService
    {
        /// <summary>
        /// Runs the command with bash, waits for it to end and returns what it printed.
        /// </summary>
        public static string Bash(string command)
        {
            var startInfo = new ProcessStartInfo("bash")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);
            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
