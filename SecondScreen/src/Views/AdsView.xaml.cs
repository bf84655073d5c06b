/*
 * Code-behind for the ads user control; its constructor loads the control's XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SecondScreen.Views
{
    public class AdsView : UserControl
    {
        public AdsView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
