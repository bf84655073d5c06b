using SecondScreen.Database;
using SecondScreen.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using System;

namespace SecondScreen.Views
{
    public class MainWindow : Window
    {
        private MainWindowViewModel vm;
        public MainWindow()
        {
            this.InitializeComponent();

            // Listen for opened event - used to get the view model
            this.Opened += MainWindow_Opened;

            // Listen to key up events
            this.KeyUp += MainWindow_KeyUp;

            // Listen for on closed event - in order to handle shutdown
            this.Closed += MainWindow_Closed;
        }

        private void MainWindow_KeyUp(object sender, KeyEventArgs e)
        {
            // F8 closes the window, which ends the app. The key is not passed on to the view
            // model.
            if (e.Key == Key.F8)
            {
                Close();
                return;
            }

            // vm is set only in Opened, so keys pressed before the window opens are ignored.
            if (vm != null)
            {
                vm.KeyUpHandler(e.Key);
            }
        }

        private void MainWindow_Opened(object sender, EventArgs e)
        {
            // Set the local vm so it can be accessed during the Closed event - before the DataContext is cleared.
            this.vm = (MainWindowViewModel)DataContext;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Shutdown handling runs only if the window was opened and vm was set.
            if(vm != null)
            {
                // Capture the closing
                vm.HandleShutdown();
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
