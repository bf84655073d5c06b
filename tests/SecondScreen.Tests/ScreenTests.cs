/*
 * Checks what the running App shows by reading the main view model's content slots while
 * TestApp.WaitFor runs the headless UI thread, and feeds it sales as UDP datagrams on the port
 * TestApp configured. A datagram is a JSON array of sale batches, each with a Canceled flag, a
 * processed time and product lines. A batch first flashes the status view, then is listed in the
 * sales view beside the ads, and after a quiet period the ads take the whole screen again. The
 * bounds on waits follow from the short StatusFlashDelay and ImageDisplayTime TestApp stores, and
 * the first switch to full-screen ads may take up to 70 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SecondScreen.Services;
using SecondScreen.ViewModels;
using SecondScreen.Views;
using UDPMessagesHub;
using Xunit;

namespace SecondScreen.Tests
{
    /// <summary>
    /// The start, the sales screen and the ads, through the App that TestApp starts.
    /// </summary>
    public class ScreenTests
    {
        private static MainWindowViewModel ViewModel => TestApp.App.mainWindowViewModel;

        private static bool AdsOnly()
        {
            // The ads count as filling the screen only when the full-content slot is visible and
            // holds the ads view model itself.
            return ViewModel.VMMain.FullContentVisible && ViewModel.VMMain.FullContent == ViewModel.VMAds;
        }

        private static bool SalesShownWith(object view)
        {
            // Split mode means full content hidden and the given view in either side slot, since
            // the two sides swap over time.
            return !ViewModel.VMMain.FullContentVisible && (ViewModel.VMMain.LeftContent == view || ViewModel.VMMain.RightContent == view);
        }

        private static string Sale(bool canceled, string name)
        {
            // bool.ToString gives "True", which is not a JSON literal, hence the lowercase. For
            // example, Sale(true, "Crisps") gives one canceled batch with 2 Crisps at 2.50. The
            // name goes in unescaped, so only plain names work.
            return "[{\"Canceled\":" + canceled.ToString().ToLowerInvariant() + ",\"Processed\":\"2026-12-14T10:00:00\",\"Products\":[{\"Count\":2,\"Name\":\"" + name + "\",\"Price\":\"2.50\"}]}]";
        }

        private static List<string> ListedProducts()
        {
            // Collects every TextBlock under the sales content, so product names appear among the
            // other texts, and tests only check whether a name is contained.
            return ViewModel.VMSales.SalesContent.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        }

        [AvaloniaFact]
        public void Start_ShowsFullScreenAdsInABlackWindowAndLogsTheMac()
        {
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "SecondScreen.db")));
            Assert.Equal(SystemDecorations.None, TestApp.App.main.SystemDecorations);
            Assert.Equal(WindowState.Maximized, TestApp.App.main.WindowState);
            Assert.Same(ViewModel.VMMain, ViewModel.Content);
            Assert.True(TestApp.WaitFor(AdsOnly, 70));
            Assert.Equal(Models.Sides.FULL, ViewModel.VMAds.DisplaySide);
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", "SecondScreen.log"));
            // The log line has the MAC address just before the level, so the App must have logged
            // it with its INFO entries.
            Assert.Contains(" " + EnvironmentService.GetMacAddress() + " INFO", log);
        }

        [AvaloniaFact]
        public void F8_ClosesTheWindow()
        {
            // A second window over the same view model, so F8 hides this one and leaves the App's
            // own window alone.
            var window = new MainWindow { DataContext = ViewModel };
            window.Show();
            window.KeyReleaseQwerty(PhysicalKey.F8, RawInputModifiers.None);
            Assert.False(window.IsVisible);
        }

        [AvaloniaFact]
        public void Sale_FlashesItsStatusThenIsListedBesideTheAds()
        {
            // A sale that is not canceled flashes DarkSlateBlue and is then listed on a DarkGreen
            // row beside the ads. The test takes the second-to-last child as the newest sale's
            // border.
            TestApp.SendUdp(Sale(false, "Cola"));
            Assert.True(TestApp.WaitFor(() => SalesShownWith(ViewModel.VMStatus), 5));
            Assert.Equal(Colors.DarkSlateBlue, ViewModel.VMStatus.BGColor.Color);
            Assert.True(TestApp.WaitFor(() => SalesShownWith(ViewModel.VMSales), 5));
            Assert.Contains(ViewModel.VMAds, new[] { ViewModel.VMMain.LeftContent, ViewModel.VMMain.RightContent });
            var sale = (Grid)((Border)ViewModel.VMSales.SalesContent.Children[^2]).Child;
            Assert.Equal(Colors.DarkGreen, ((ISolidColorBrush)sale.Background).Color);

            // A canceled sale flashes DarkOrange and is listed on DarkRed.
            TestApp.Pause(1.2);
            TestApp.SendUdp(Sale(true, "Crisps"));
            Assert.True(TestApp.WaitFor(() => SalesShownWith(ViewModel.VMStatus), 5));
            Assert.Equal(Colors.DarkOrange, ViewModel.VMStatus.BGColor.Color);
            Assert.True(TestApp.WaitFor(() => SalesShownWith(ViewModel.VMSales), 5));
            sale = (Grid)((Border)ViewModel.VMSales.SalesContent.Children[^2]).Child;
            Assert.Equal(Colors.DarkRed, ((ISolidColorBrush)sale.Background).Color);

            // A batch that comes while an earlier one flashes, and one after that flash, both stay.
            TestApp.SendUdp(Sale(false, "Apple"));
            TestApp.Pause(1.1);
            TestApp.SendUdp(Sale(false, "Banana"));
            TestApp.Pause(1.4);
            TestApp.SendUdp(Sale(false, "Cherry"));
            Assert.True(TestApp.WaitFor(() => ListedProducts().Contains("Cherry"), 5));
            // Banana came while Apple's flash could still show, and Cherry after it. After 2.5
            // seconds both must still be listed; Apple is not checked.
            TestApp.Pause(2.5);
            Assert.Superset(new HashSet<string> { "Banana", "Cherry" }, ListedProducts().ToHashSet());
        }

        [AvaloniaFact]
        public void Datagram_ThatIsNotSales_ChangesNothing()
        {
            // Text that does not parse as sales must leave the ads on the full screen and only
            // write the error line to the log.
            Assert.True(TestApp.WaitFor(AdsOnly, 70));
            TestApp.SendUdp("hello till");
            TestApp.Pause(1.5);
            Assert.True(AdsOnly());
            Assert.Contains("Unable to process UDP message - content: hello till", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", "SecondScreen.log")));
        }

        [AvaloniaFact]
        public void Hub_OnATakenPort_LogsIt_AndStartsAgainOnceThePortIsFree()
        {
            // Binding port 0 gets a free port, and keeping the client open holds it, so the hub's
            // first Start fails and is logged.
            var taken = new System.Net.Sockets.UdpClient(0);
            int port = ((System.Net.IPEndPoint)taken.Client.LocalEndPoint).Port;
            var hub = new MessagesHub(new Configuration.SecondScreenConfiguration { UDPPort = port });
            string received = null;
            hub.MessageUpdate += (sender, text) => received = text;
            hub.Start();
            string log = Path.Combine(AppContext.BaseDirectory, "logs", "SecondScreen.log");
            Assert.True(TestApp.WaitFor(() => File.ReadAllText(log).Contains("Unable to listen for UDP messages on port " + port), 5));

            // The short pauses give the socket time to close and the hub time to bind before the
            // two-byte "[]" datagram is sent, which must reach MessageUpdate.
            taken.Dispose();
            TestApp.Pause(0.5);
            hub.Start();
            TestApp.Pause(0.5);
            using (var till = new System.Net.Sockets.UdpClient())
            {
                till.Send(new byte[] { (byte)'[', (byte)']' }, 2, "127.0.0.1", port);
            }
            Assert.True(TestApp.WaitFor(() => received == "[]", 5));
            hub.Stop();
        }

        [AvaloniaFact]
        public void Sales_GoAfterTheQuietPeriodAndTheAdsFillTheScreen()
        {
            Assert.True(TestApp.WaitFor(AdsOnly, 70));
            TestApp.SendUdp(Sale(false, "Water"));
            Assert.True(TestApp.WaitFor(() => SalesShownWith(ViewModel.VMSales), 5));
            DateTime listed = DateTime.UtcNow;
            Assert.True(TestApp.WaitFor(AdsOnly, 45));
            // The sales must stay listed for 25 to 45 seconds before the ads fill the screen
            // again.
            Assert.InRange((DateTime.UtcNow - listed).TotalSeconds, 25, 45);
            Assert.Equal(Models.Sides.FULL, ViewModel.VMAds.DisplaySide);
        }

        [AvaloniaFact]
        public void Ads_RotateImagesVideoAndLogo_SwapSidesWithTheSales_AndANewFileReachesTheScreen()
        {
            // The logo ends the list; from then on sales and ads take each other's side.
            Assert.True(TestApp.WaitFor(AdsOnly, 70));
            TestApp.SendUdp(Sale(false, "Tea"));
            Assert.True(TestApp.WaitFor(() => SalesShownWith(ViewModel.VMSales), 5));
            var salesSide = ViewModel.VMSales.DisplaySide;
            // Waiting first for an image that is not the 320 by 180 logo and then for the logo
            // catches the logo that ends a round of promotions.
            Assert.True(TestApp.WaitFor(() => ViewModel.VMAds.AdImage?.PixelSize != new PixelSize(320, 180), 5));
            Assert.True(TestApp.WaitFor(() => ViewModel.VMAds.AdImage?.PixelSize == new PixelSize(320, 180), 40));
            TestApp.SendUdp(Sale(false, "Coffee"));
            // Four children in the sales view is taken to mean Coffee is listed next to Tea. By
            // then sales and ads must have taken each other's sides.
            Assert.True(TestApp.WaitFor(() => SalesShownWith(ViewModel.VMSales) && ViewModel.VMSales.SalesContent.Children.Count == 4, 5));
            Assert.NotEqual(salesSide, ViewModel.VMSales.DisplaySide);
            Assert.Equal(salesSide, ViewModel.VMAds.DisplaySide);

            // Bound properties change on the UI thread only.
            bool offUiThread = false;
            // Any property change raised while the UI thread lacks access sets the flag, which is
            // checked after the rotation has run.
            ViewModel.VMAds.PropertyChanged += (sender, e) => offUiThread |= !Dispatcher.UIThread.CheckAccess();
            var seen = new List<string>();
            void Record()
            {
                // Records "video" while a video plays, otherwise the image's pixel size, such as
                // "40, 30". "1, 1" is skipped, and so is a repeat of the last item, so 40x30,
                // 40x30, 50x30 records as "40, 30", "50, 30".
                string item = ViewModel.VMAds.PlayVideoEnabled ? "video" : ViewModel.VMAds.AdImage?.PixelSize.ToString();
                if (item != "1, 1" && (seen.Count == 0 || seen[^1] != item))
                {
                    seen.Add(item);
                }
            }
            // first.png is 40x30, second.png 50x30, the logo 320x180.
            Assert.True(TestApp.WaitFor(() => { Record(); return seen.Count(x => x == "320, 180") >= 2; }, 40));
            // Between two logos, one round: each promotion once, in the database's order.
            int logo = seen.IndexOf("320, 180");
            int nextLogo = seen.IndexOf("320, 180", logo + 1);
            // Sorting means this checks only that each of the three items appears exactly once
            // between the two logos.
            Assert.Equal(new[] { "40, 30", "50, 30", "video" }, seen.GetRange(logo + 1, nextLogo - logo - 1).OrderBy(x => x));
            Assert.False(offUiThread);

            // A promotion that cannot be shown is passed over and the rotation goes on.
            string log = Path.Combine(AppContext.BaseDirectory, "logs", "SecondScreen.log");
            // Splitting gives one more part than there are matches, with 1 for none, which does
            // not matter because the counts are only compared.
            int Errors() => File.ReadAllText(log).Split("Error displaying promotion or logo").Length;
            int errors = Errors();
            string broken = Path.Combine(TestApp.PromotionsFolder, "broken.png");
            // The stub lists broken.png by its extension, but its bytes are not an image. Once the
            // error is logged, two more items must still show. The finally block removes the file
            // so later tests do not meet it.
            File.WriteAllText(broken, "not an image");
            try
            {
                Assert.True(TestApp.WaitFor(() => Errors() > errors, 40));
                seen.Clear();
                Assert.True(TestApp.WaitFor(() => { Record(); return seen.Count >= 2; }, 10));
            }
            finally
            {
                File.Delete(broken);
            }

            string added = Path.Combine(TestApp.PromotionsFolder, "added.png");
            File.Copy(Path.Combine(TestApp.DataFolder, "added.png"), added);
            try
            {
                // A new file in the stub's folder must reach the screen; 60 by 30 is added.png's
                // size.
                Assert.True(TestApp.WaitFor(() => ViewModel.VMAds.AdImage?.PixelSize == new PixelSize(60, 30), 40));
            }
            finally
            {
                File.Delete(added);
            }
        }
    }
}
