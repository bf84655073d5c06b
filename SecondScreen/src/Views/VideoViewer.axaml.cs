/*
 * Window that hosts video playback. It exposes its native handle for a player to draw into, and
 * pressing F8 ends every process named mplayer and closes the window. Its layout comes from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics;

namespace SecondScreen.Views
{
    public class VideoViewer : Window
    {
        public VideoViewer()
        {
            this.InitializeComponent();
            KeyUp += VideoViewer_KeyUp;
        }

        private void VideoViewer_KeyUp(object sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.F8)
            {
                foreach (var process in Process.GetProcessesByName("mplayer"))
                {
                    process.Kill();
                }
                Close();
            }

        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public nint GetHandle()
        {
            return TryGetPlatformHandle().Handle;
        }
    }
}
