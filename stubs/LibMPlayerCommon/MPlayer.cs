// Stand-in for LibMPlayerCommon, which is not served: only the members that SecondScreen calls.
// It plays a file with the mplayer program at the given path, inside the window whose handle it is given.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LibMPlayerCommon
{
    public enum MplayerBackends
    {
        ByHwnd
    }

    public class MPlayer
    {
        private readonly int handle;
        private readonly string playerLocation;
        private string currentFile;

        public MPlayer(int handle, MplayerBackends backend, string playerLocation)
        {
            this.handle = handle;
            this.playerLocation = playerLocation;
        }

        /// <summary>
        /// Starts the player on the file, drawing into the window and returning at once.
        /// </summary>
        public void Play(string filePath)
        {
            currentFile = filePath;
            Process.Start(new ProcessStartInfo(playerLocation) { ArgumentList = { "-slave", "-quiet", "-wid", handle.ToString(), filePath }, UseShellExecute = false });
        }

        /// <summary>
        /// The playing file's length in whole seconds, as the player identifies it; 0 when unknown.
        /// </summary>
        public int CurrentPlayingFileLength()
        {
            var startInfo = new ProcessStartInfo(playerLocation) { ArgumentList = { "-vo", "null", "-ao", "null", "-identify", "-frames", "0", currentFile }, RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Match length = Regex.Match(output, @"ID_LENGTH=(\d+(\.\d+)?)");
                return length.Success ? (int)double.Parse(length.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            }
        }
    }
}
