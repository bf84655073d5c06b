/*
 * Turns a list of SaleData into Avalonia controls inside SalesContent, which the main window shows
 * beside the ads. SetSalesItems clears the stack and then builds, for each sale, a coloured grid
 * with a status icon and date and time on the left, a QTY/DESCRIPTION/PRICE table on the right,
 * and a divider below. Brushes and bitmaps are made once per instance and shared by every row. The
 * scratch control fields keep only the last control built and carry nothing between calls.
 * ClearSalesItems empties the stack, and the main window calls it when the sales list runs out.
 */
using Avalonia.Controls;
using SecondScreen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UDPMessagesHub;

namespace SecondScreen.ViewModels
{
    /// <summary>
    /// Builds the sales list as Avalonia controls in code; each call to SetSalesItems replaces
    /// every row.
    /// </summary>
    public class SalesViewModel : GalaSoft.MvvmLight.ViewModelBase, IVMProperties
    {
        private Sides _displaySide;
        /// <summary>
        /// Set by the main window to its current sales side; Set raises a property change only when
        /// the value actually differs.
        /// </summary>
        public Sides DisplaySide
        {
            get => _displaySide;
            set => Set(ref _displaySide, value);
        }
        private StackPanel _salesContent;
        /// <summary>
        /// The same StackPanel instance lives for the whole object, and only its children are
        /// swapped, so a binding to it never has to be rebound.
        /// </summary>
        public StackPanel SalesContent
        {
            get => _salesContent;
            set => Set(ref _salesContent, value);
        }
        public SalesViewModel()
        {
            SalesContent = new StackPanel()
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
            };
        }
        /// <summary>
        /// Images load from an Images folder next to the executing assembly; a missing file makes
        /// construction throw.
        /// </summary>
        Avalonia.Media.Imaging.Bitmap redX = new Avalonia.Media.Imaging.Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/RedX.png");
        /// <summary>
        /// The bitmaps are not controls, so one instance can serve as Source for every row's Image.
        /// </summary>
        Avalonia.Media.Imaging.Bitmap greenCheck = new Avalonia.Media.Imaging.Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/GreenCheck.png");
        /// <summary>
        /// An opacity of 1 makes all four brushes fully opaque.
        /// </summary>
        Avalonia.Media.SolidColorBrush soldBG = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.DarkGreen, 1);
        Avalonia.Media.SolidColorBrush canceledBG = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.DarkRed, 1);
        Avalonia.Media.SolidColorBrush white = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White, 1);
        Avalonia.Media.SolidColorBrush black = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 1);
        /// <summary>
        /// The one font size used by every text block in every row.
        /// </summary>
        double fntSize = 20.0;
        Image statusImg;
        TextBlock tb;
        Grid main;
        Grid header;
        Grid sales;
        DockPanel dp;
        StackPanel sp;
        Border bdr;
        public void ClearSalesItems()
        {
            SalesContent.Children.Clear();
        }
        /// <summary>
        /// One block per sale, in list order: a status column and a product table in a 1:4 column
        /// split, then a thick separator border.
        /// </summary>
        public void SetSalesItems(List<SaleData> items)
        {
            // The main window always passes the whole current list, so clearing first keeps
            // earlier calls from leaving duplicate rows.
            ClearSalesItems();
            foreach (SaleData data in items)
            {
                // Canceled is compared with true, so only an explicit true shows the cancelled
                // colour and icon.
                main = new Grid() { ColumnDefinitions = new ColumnDefinitions("*,4*"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Background = data.Canceled == true ? canceledBG : soldBG };
                // Fields are reused as scratch controls; every control is a new instance, so no
                // control has two parents.
                bdr = new Border() { BorderBrush = black, BorderThickness = new Avalonia.Thickness(0, 0, 2, 0) };
                dp = new DockPanel();
                // MaxWidth 70 caps the icon so it cannot crowd the date text in the narrow status
                // column.
                statusImg = new Image() { Source = data.Canceled == true ? redX : greenCheck, MaxWidth = 70, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                // The short date and short time follow the current culture and go on two lines.
                tb = new TextBlock()
                {
                    Text = data.Processed.ToShortDateString() + Environment.NewLine + data.Processed.ToShortTimeString(),
                    Foreground = white,
                    FontSize = fntSize,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    TextAlignment = Avalonia.Media.TextAlignment.Center
                };
                // The icon docks to the top and the text to the bottom of the status column.
                DockPanel.SetDock(statusImg, Dock.Top);
                dp.Children.Add(statusImg);
                DockPanel.SetDock(tb, Dock.Bottom);
                dp.Children.Add(tb);
                bdr.Child = dp;
                Grid.SetColumn(bdr, 0);
                main.Children.Add(bdr);
                // Widths 0.7:7:1 split 8.7 units, giving about 8% for QTY, 80% for DESCRIPTION and
                // 11% for PRICE; row 0 holds the headings and row 1 the products.
                header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("0.7*,7*,*"),
                    RowDefinitions = new RowDefinitions("*,*"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
                };
                // Thickness runs left, top, right, bottom, so adjacent cells draw 1 + 1 = 2-pixel
                // column lines and a 2-pixel line under the headings.
                bdr = new Border() { BorderBrush = black, BorderThickness = new Avalonia.Thickness(0, 0, 1, 2) };
                tb = new TextBlock() { Foreground = white, FontSize = fntSize, Text = "QTY", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                bdr.Child = tb;
                Grid.SetColumn(bdr, 0); Grid.SetRow(bdr, 0);
                header.Children.Add(bdr);
                bdr = new Border() { BorderBrush = black, BorderThickness = new Avalonia.Thickness(1, 0, 1, 2) };
                tb = new TextBlock() { Foreground = white, FontSize = fntSize, Text = "DESCRIPTION", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                bdr.Child = tb;
                Grid.SetColumn(bdr, 1); Grid.SetRow(bdr, 0);
                header.Children.Add(bdr);
                bdr = new Border() { BorderBrush = black, BorderThickness = new Avalonia.Thickness(1, 0, 0, 2) };
                tb = new TextBlock() { Foreground = white, FontSize = fntSize, Text = "PRICE", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                bdr.Child = tb;
                Grid.SetColumn(bdr, 2); Grid.SetRow(bdr, 0);
                header.Children.Add(bdr);
                // This zero-width border only wraps the product stack so it can span the header
                // grid.
                bdr = new Border() { BorderBrush = black, BorderThickness = new Avalonia.Thickness(0, 0, 0, 0) };
                sp = new StackPanel();
                // A sale with no products still shows its header row.
                foreach (ProductData prod in data.Products)
                {
                    // Each product row repeats the header's column ratios so its cells line up
                    // under the headings.
                    sales = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("0.7*,7*,*")
                    };
                    tb = new TextBlock() { Text = prod.Count.ToString(), Foreground = white, FontSize = fntSize, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                    Grid.SetColumn(tb, 0);
                    sales.Children.Add(tb);
                    // Long names wrap within the description column instead of widening the row.
                    tb = new TextBlock() { Text = prod.Name, Foreground = white, FontSize = fntSize, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
                    Grid.SetColumn(tb, 1);
                    sales.Children.Add(tb);
                    // Price is shown as the text it arrives as, with no formatting.
                    tb = new TextBlock() { Text = prod.Price, Foreground = white, FontSize = fntSize, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
                    Grid.SetColumn(tb, 2);
                    sales.Children.Add(tb);
                    sp.Children.Add(sales);
                }
                bdr.Child = sp;
                // The product stack sits in row 1 and spans all three columns.
                Grid.SetColumn(bdr, 0); Grid.SetColumnSpan(bdr, 3); Grid.SetRow(bdr, 1);
                header.Children.Add(bdr);
                // The table fills the 4* column of main, beside the status column.
                Grid.SetColumn(header, 1);
                main.Children.Add(header);
                // Each sale block gets a 2-pixel line along its bottom edge.
                bdr = new Border() { BorderBrush = black, BorderThickness = new Avalonia.Thickness(0, 0, 0, 2) };

                bdr.Child = main;
                SalesContent.Children.Add(bdr);
                // An empty 4-pixel border between sales acts as the divider.
                SalesContent.Children.Add(new Border() { BorderBrush = black, BorderThickness = new Avalonia.Thickness(4) });
            }
        }
    }
}
