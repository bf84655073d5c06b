/*
 * Supplies the background brush and icon for the status flash shown after a new sale. SetStatus
 * switches between an orange background with a red X for a canceled sale and a slate-blue
 * background with a green check otherwise. The images are loaded from the Images folder beside the
 * executing assembly when an instance is created.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.IO;
using System.Reflection;
using SecondScreen.Models;

namespace SecondScreen.ViewModels
{
    public class StatusFlashViewModel : GalaSoft.MvvmLight.ViewModelBase, IVMProperties
    {
        /// <summary>
        /// Paths are built from the assembly's directory, not the working directory.
        /// </summary>
        Bitmap redX = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/RedX.png");
        Bitmap greenCheck = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/GreenCheck.png");
        SolidColorBrush soldBG = new SolidColorBrush(Avalonia.Media.Colors.DarkSlateBlue, 1);
        SolidColorBrush canceledBG = new SolidColorBrush(Avalonia.Media.Colors.DarkOrange, 1);

        private Sides _displaySide;
        public Sides DisplaySide
        {
            get => _displaySide;
            set => Set(ref _displaySide, value);
        }

        private SolidColorBrush _bgColor;
        public SolidColorBrush BGColor
        {
            get => _bgColor;
            set => Set(ref _bgColor, value);
        }
        private Bitmap _statusIcon;
        public Bitmap StatusIcon
        {
            get => _statusIcon;
            set => Set(ref _statusIcon, value);
        }
        public StatusFlashViewModel()
        {
            // A new instance starts in the sold look until SetStatus is called.
            BGColor = soldBG;
            StatusIcon = greenCheck;
        }
        public void SetStatus(bool canceled)
        {
            if (canceled)
            {
                BGColor = canceledBG;
                StatusIcon = redX;
            }
            else
            {
                BGColor = soldBG;
                StatusIcon = greenCheck;
            }
        }
    }
}
