using Avalonia;
using Avalonia.ReactiveUI;
using Avalonia.Controls;
using System.Runtime.InteropServices;
using SecondScreen.Views;

namespace SecondScreen
{
    /// <summary>
    /// Holds static references shared across the app. The app exits when the last window closes, so
    /// closing the main window ends the process.
    /// </summary>
    class Program
    {
        // The main window of the application.
        public static MainWindow WindowMain { get; set; }

        // The current view of this application
        public static Control CurrentControl { get; set; }

        // Program entry point
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnLastWindowClose);

        // Application builder.
        // This will be setup in main
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();

        /// <summary>
        /// Returns false on every non-Linux platform, including other Unix systems such as macOS.
        /// </summary>
        public static bool IsRunningInLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
    }
}
