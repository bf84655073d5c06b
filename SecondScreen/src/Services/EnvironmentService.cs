/*
 * Collects details about the host environment, each as a string ready to show: build version,
 * Linux release, MAC and IPv4 address, TeamViewer ID, .NET runtime version and free memory. On
 * Linux, most values come from parsing the text output of shell commands run through
 * ShellService.Bash. The MAC address, the network check and the non-Linux IP lookup use .NET
 * networking APIs instead. The methods share no state apart from the logger, so they can be called
 * in any order. When a value can't be found they return a placeholder such as NOT_AVAILABLE or
 * UNKNOWN, or an empty string, and several of them catch and log exceptions.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;

namespace SecondScreen.Services
{
    public static class EnvironmentService
    {
        /// <summary>
        /// Placeholder returned when a value can't be read, including from the TeamViewer, runtime
        /// and free-memory getters on non-Linux hosts.
        /// </summary>
        private const string NOT_AVAILABLE = "NOT AVAILABLE";
        /// <summary>
        /// Returned only by GetIPAddress when .NET reports no network as available, so callers can
        /// tell an offline host from one whose address couldn't be parsed.
        /// </summary>
        private const string NOT_CONNECTED = "NOT CONNECTED";

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets build version.
        /// </summary>
        /// <returns>
        /// Returns string representing application <seealso cref="Version"/> number.
        /// </returns>
        public static string GetBuildVersion() => String.Format("Build: {0}.{1}.{2}.{3}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major,
                                                                                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor,
                                                                                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build,
                                                                                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision);

        /// <summary>
        /// Gets Linux OS version.
        /// </summary>
        /// <returns>
        /// Returns string representing Linux OS version.
        /// </returns>
        public static string GetLinuxVersion()
        {
            // Kept on non-Linux hosts and when the output holds fewer than three double-quote
            // characters.
            string version = "UNKNOWN";
            if (Program.IsRunningInLinux())
            {
                // Splitting on double quotes puts quoted values at odd indexes: for A="x y"
                // followed by B="z" the pieces are A=, x y, B=, z, so the result is "x y z".
                string[] substrings = ShellService.Bash("cat /etc/os-release").Split('"');
                if (substrings.Length > 3)
                {
                    version = substrings[1] + " " + substrings[3];
                }
            }
            return version;
        }

        /// <summary>
        /// Gets Network MAC address.
        /// </summary>
        /// <returns>
        /// Returns string representing network MAC address.
        /// </returns>
        public static string GetMacAddress()
        {
            var macAddress = NOT_AVAILABLE;

            try
            {
                // Takes the first interface whose type is Ethernet, in the order the OS lists
                // them; interfaces of any other type are never considered.
                var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .FirstOrDefault();

                if (networkInterface == null)
                {
                    logger.Error("No Ethernet Network Interfaces found");
                    return macAddress;
                }

                var physicalAddress = networkInterface.GetPhysicalAddress();

                if (physicalAddress == null)
                {
                    logger.Error("Ethernet Network Interface lacks physical address");
                    return macAddress;
                }

                // PhysicalAddress.ToString gives uppercase hex digits with no separators, for
                // example 001122AABBCC.
                macAddress = physicalAddress.ToString();
            }
            catch (Exception e)
            {
                // Failures are logged, and the NOT_AVAILABLE default is returned instead of an
                // exception.
                logger.Error(e, "GetMacAddress - An unhandled exception has occurred while determining MAC");
            }

            return macAddress;
        }

        /// <summary>
        /// Gets Network IP address.
        /// </summary>
        /// <returns>
        /// Returns string representing network IP address.
        /// </returns>
        public static string GetIPAddress()
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return NOT_CONNECTED;

            if (Program.IsRunningInLinux())
            {
                string[] substrings = ShellService.Bash("sudo nmcli -p | grep inet4").Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (substrings != null && substrings.Length > 1)
                {
                    return substrings[1].Substring(0, substrings[1].LastIndexOf("/"));
                }
                else
                {
                    return NOT_AVAILABLE;
                }
            }

            // Elsewhere, the local host name is resolved and the last IPv4 entry in the list is
            // returned; IPv6 entries are skipped, and if there is no IPv4 entry the result is
            // NOT_AVAILABLE.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            return host.AddressList.LastOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? NOT_AVAILABLE;
        }

        /// <summary>
        /// Gets TeamViewer host id.
        /// </summary>
        /// <returns>
        /// Returns string representing the TeamViewer host id.
        /// </returns>
        public static string GetTeamViewerId()
        {
            // Stays 0 when no ID is found or parsing fails, which makes the method return an empty
            // string.
            long tv_id = 0;

            if (Program.IsRunningInLinux())
            {
                try
                {
                    // grep -o prints each run of digits on its own line; the first run longer than
                    // six digits is taken as the ID.
                    string[] substrings = ShellService.Bash("sudo teamviewer --info | grep -o \"[0-9]*\"")
                        .Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string substring in substrings)
                    {
                        if (substring.Length > 6)
                        {
                            tv_id = Convert.ToInt64(substring);
                            Console.WriteLine("Found Teamviewer ID: " + substring.Trim());
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "GetTeamViewerId - An unhandled exception has occurred while attempting to get TVID");
                }

                // IDs of ten or more digits use the extra # position, so 1234567890 formats as "1
                // 234 567 890". Shorter IDs are zero-padded to nine digits, so 1234567 becomes
                // "001 234 567".
                if (tv_id > 999999999)
                {
                    if (tv_id != 0) return tv_id.ToString("# 000 000 000");
                    return string.Empty;
                }
                else
                {
                    if (tv_id != 0) return tv_id.ToString("000 000 000");
                    return string.Empty;
                }
            }
            else
            {
                return NOT_AVAILABLE;
            }
        }

        /// <summary>
        /// Gets .NET Core runtime version, if available.
        /// </summary>
        /// <returns>
        /// Returns string representing .NETCore runtime version.
        /// </returns>
        public static string GetRuntimeVersion()
        {
            var version = NOT_AVAILABLE;

            if (Program.IsRunningInLinux())
            {
                try
                {
                    // A matching line reads like "Microsoft.NETCore.App 3.1.0 [path]", so token 1
                    // is the version. Only spaces split the text, so when several runtimes are
                    // listed the first line's version is taken.
                    string[] substrings = ShellService.Bash("sudo dotnet --list-runtimes | grep Microsoft.NETCore.App").Split(' ', StringSplitOptions.RemoveEmptyEntries);

                    if (substrings != null && substrings.Length > 1)
                    {
                        version = substrings[1];
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "GetRuntimeVersion - An unhandled exception has occurred while attempting to get .NETCore runtime version");
                }
            }

            return version;
        }

        /// <summary>
        /// Gets system Free Memory, if available.
        /// </summary>
        /// <returns>
        /// Returns string representing the system Free Memory value.
        /// </returns>
        public static string GetFreeMemory(bool valueOnly = false)
        {
            var freeMemory = NOT_AVAILABLE;

            if (Program.IsRunningInLinux())
            {
                try
                {
                    // Prints the fourth column of the Mem row from free -m, which is the free
                    // figure in megabytes.
                    var value = ShellService.Bash("awk '/^Mem/ {print $4}' <(free -m)");
                    // With valueOnly the result is the bare number, for example "512"; otherwise
                    // it is "512 MB". Trim removes the whitespace around the shell output.
                    freeMemory = valueOnly ? value.Trim() : $"{value.Trim()} MB";
                }
                catch (Exception e)
                {
                    logger.Error(e, "GetFreeMemory - An unhandled exception has occurred while attempting to get system free memory");
                }
            }

            return freeMemory;
        }
    }
}
