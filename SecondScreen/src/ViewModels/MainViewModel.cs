/*
 * Holds what the main window shows: either two views side by side or one full-width view, with
 * FullContentVisible telling the bindings which layout is in use. The two-view SetContent orders
 * the views by the first view's DisplaySide. Any failure while setting content is logged and
 * replaced by an error text in FullContent. Set raises PropertyChanged only when a value actually
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using GalaSoft.MvvmLight;
using SecondScreen.Models;
using System;

namespace SecondScreen.ViewModels
{
    public class MainViewModel : ViewModelBase, IVMProperties
    {
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		private object _leftContent;
        private object _rightContent;
        private object _fullContent;
        private bool _fullContentVisible;
        private Sides _displaySide;

        public object LeftContent
        {
            get { return _leftContent; }
            set { Set(ref _leftContent, value); }
        }

        public object RightContent
        {
            get { return _rightContent; }
            set { Set(ref _rightContent, value); }
        }
        public object FullContent
        {
            get { return _fullContent; }
            set { Set(ref _fullContent, value); }
        }

        public bool FullContentVisible
        {
            get { return _fullContentVisible; }
            set { Set(ref _fullContentVisible, value); }
        }

        public Sides DisplaySide
        {
            get { return _displaySide; }
            set { Set(ref _displaySide, value); }
        }

        public MainViewModel()
        {
            FullContentVisible = true;
        }

        #region PrivateMethods
        private void SetLeftContent(object view)
        {
            try
            {
                LeftContent = view;
            }
            catch (Exception ex)
            {
                DisplayContentError(ex);
            }
        }

        private void SetRightContent(object view)
        {
            try
            {
                RightContent = view;
            }
            catch (Exception ex)
            {
                DisplayContentError(ex);
            }
        }

        /// <summary>
        /// If view1 is RIGHT, view1 goes to the right pane and view2 to the left; any other side
        /// puts view1 on the left. view1 must implement IVMProperties, or the cast throws and the
        /// error text is shown.
        /// </summary>
        public void SetContent(object view1, object view2)
        {
            try
            {
                if (((IVMProperties)view1).DisplaySide == Sides.RIGHT)
                {
                    SetLeftContent(view2);
                    SetRightContent(view1);
                }
                else
                {
                    SetLeftContent(view1);
                    SetRightContent(view2);
                }
                FullContentVisible = false;
            }
            catch (Exception ex)
            {
                DisplayContentError(ex);
            }
        }

        public void SetContent(object fullView)
        {
            try
            {
                FullContent = fullView;
                FullContentVisible = true;
            }
            catch (Exception ex)
            {
                DisplayContentError(ex);
            }
        }

        /// <summary>
        /// Clears all three slots first so no earlier view stays beside the message.
        /// </summary>
        private void DisplayContentError(Exception ex)
        {
            logger.Error(ex, "Error processing views");
            ClearContent();
            FullContent = new TextBlock { Text = $"Error processing views: {ex.Message}", Foreground = Brushes.White, FontSize = 30, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center};
        }

        /// <summary>
        /// Each slot gets a new object that differs from the old value, so every binding sees a
        /// change.
        /// </summary>
        public void ClearContent()
        {
            LeftContent = new object();
            RightContent = new object();
            FullContent = new object();
        }
        #endregion
    }
}
