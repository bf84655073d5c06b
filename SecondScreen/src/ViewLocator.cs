/*
 * Maps a view model to its view by replacing "ViewModel" with "View" in the type's full name,
 * creates that control by reflection and stores it in Program.CurrentControl; unknown names yield
 * a "Not Found" text block.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System;
using GalaSoft.MvvmLight;

namespace SecondScreen
{
    // See : https://avaloniaui.net/docs/guides/data-templates
    public class ViewLocator : IDataTemplate
    {
        public bool SupportsRecycling => false;

        public Control Build(object data)
        {
            // Every occurrence is replaced, so SecondScreen.ViewModels.SalesViewModel becomes
            // SecondScreen.Views.SalesView.
            var name = data.GetType().FullName.Replace("ViewModel", "View");

            var type = Type.GetType(name);

            if (type != null)
            {
                // Hold a reference to the current control
                var current = (Control)Activator.CreateInstance(type);
                Program.CurrentControl = current;
                return current;
            }
            else
            {
                return new TextBlock { Text = "Not Found: " + name };
            }
        }

        public bool Match(object data)
        {
            return data is ViewModelBase;
        }
    }
}
