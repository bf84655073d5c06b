/*
 * User control whose layout is loaded from its XAML when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SecondScreen.Views
{
    public class StatusFlashView : UserControl
    {
        public StatusFlashView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
