/*
 * Code-behind for the sales user control; its constructor loads the control's XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SecondScreen.Views
{
    public class SalesView : UserControl
    {
        public SalesView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
