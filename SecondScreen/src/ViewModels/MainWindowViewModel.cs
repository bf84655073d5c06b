/*
 * Lays out the second screen, switching between full-screen ads and a sales list shown beside the
 * ads. JSON sale lists from the UDP hub are appended to currentSales, and each new sale flashes a
 * status before the list appears. Promotion messages come from the messenger or the middleware
 * service. They reload promotions from the database, and END_OF_PROMOTIONS also swaps the two
 * screen sides. Init must run after construction and before messages are handled, because it
 * resolves the child view models and creates clearTimer, which the sales and promotion paths use.
 * While the one-shot clearTimer runs, promotion messages do not remove sales. Once it stops, each
 * promotion message drops the oldest sale.
 */
using Avalonia.Controls;
using SecondScreen.Configuration;
using SecondScreen.Database;
using SecondScreen.Models;
using SecondScreen.Services;
using UDPMessagesHub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using Newtonsoft.Json;
using Avalonia.Input;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;

namespace SecondScreen.ViewModels
{
    public class MainWindowViewModel : GalaSoft.MvvmLight.ViewModelBase, IVMProperties
    {
        /// <summary>
        /// The view model bound as the window content. Init sets it to VMMain and it is not changed
        /// afterwards.
        /// </summary>
        private object _content;
        private Sides _displaySide;
        /// <summary>
        /// salesSide and adsSide always hold opposite halves. They take effect the next time sales
        /// are shown.
        /// </summary>
        private Sides salesSide;
        private Sides adsSide;
        /// <summary>
        /// Queue of displayed sales, oldest first. RemoveASale drops index 0, and ClearSales
        /// empties it.
        /// </summary>
        private List<SaleData> currentSales;
        /// <summary>
        /// Seconds the status flash stays up before the sales list replaces it.
        /// </summary>
        private int statusDelay;
        /// <summary>
        /// One-shot 30 second guard. It is started when fewer than two sales are on screen, so a
        /// lone sale is not removed by a promotion message during that time.
        /// </summary>
        private Timer clearTimer;
        private iMiddlewareService middlewareService;
        private iMessagesHub messagesHub;
        private readonly SecondScreenConfiguration config;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public object Content
        {
            get => _content;
            set => Set(ref _content, value);
        }
        public Sides DisplaySide
        {
            get => _displaySide;
            set => Set(ref _displaySide, value);
        }
        public StatusFlashViewModel VMStatus { get; private set; }
        public SalesViewModel VMSales { get; private set; }
        public AdsViewModel VMAds { get; private set; }
        public MainViewModel VMMain { get; private set; }
        public MainWindowViewModel(iMiddlewareService mwSvc, iMessagesHub msgHub, SecondScreenConfiguration cfg)
        {
            middlewareService = mwSvc;
            messagesHub = msgHub;
            config = cfg;
            statusDelay = config.StatusFlashDelay;
            messagesHub.MessageUpdate += MessagesHub_MessageUpdate;
            currentSales = new List<SaleData>();
            salesSide = Sides.LEFT;
            adsSide = Sides.RIGHT;
            MessengerInstance.Register<NotificationMessage<PromotionsMessage>>(this, MessageRequest);
        }

        /// <summary>
        /// Steps are ordered: the child view models must exist before GetPromotions writes
        /// VMAds.Promotions. The screen starts with ads full-screen showing the logo.
        /// </summary>
        public void Init()
        {
            VMMain = SimpleIoc.Default.GetInstance<MainViewModel>();
            VMSales = SimpleIoc.Default.GetInstance<SalesViewModel>();
            VMSales.DisplaySide = salesSide;
            VMStatus = SimpleIoc.Default.GetInstance<StatusFlashViewModel>();
            VMStatus.DisplaySide = salesSide;
            VMAds = SimpleIoc.Default.GetInstance<AdsViewModel>();
            VMAds.DisplaySide = Sides.FULL;
            VMAds.DisplayLogo();
            VMMain.ClearContent();
            VMMain.SetContent(VMAds);
            Content = VMMain;
            GetPromotions();
            // The timer is created before the middleware subscription below, so a PromotionUpdate
            // cannot reach CheckForPromotions before clearTimer exists.
            clearTimer = new Timer();
            clearTimer.Interval = 30000;
            clearTimer.Elapsed += ClearTimer_Elapsed;
            // With AutoReset false the timer fires once, 30000 ms after each Start.
            clearTimer.AutoReset = false;
            // New promotions from the server are loaded on the UI thread, like the other promotion
            // messages.
            middlewareService.PromotionUpdate += (sender, e) => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => CheckForPromotions(MessageType.NEW_PROMOTION));
        }
        private void ClearTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Leaves Enabled false so the next promotion message may remove a sale.
            clearTimer.Stop();
        }
        /// <summary>
        /// Builds one PromotionData per promotion whose DataFile row exists, keyed by DataFileGuid.
        /// Promotions with no matching file are skipped. If none match, VMAds.Promotions keeps its
        /// previous list rather than being emptied. Errors are logged, not rethrown.
        /// </summary>
        private void GetPromotions()
        {
            try
            {
                using (var db = new EFDBContext())
                {
                    List<PromotionData> data = new List<PromotionData>();
                    foreach (Promotion pro in db.Promotions.Select(x => x).ToList())
                    {
                        // One extra query per promotion.
                        DataFile rec = db.DataFiles.Where(x => x.Id == pro.DataFileGuid).FirstOrDefault();
                        if (rec != null)
                        {
                            data.Add(new PromotionData
                            {
                                PromotionType = pro.PlacementType,
                                ID = pro.DataFileGuid,
                                Data = rec.Data
                            });
                        }
                    }
                    if (data.Any())
                    {
                        VMAds.Promotions = data;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to load promotions");
            }
        }
        private void MessagesHub_MessageUpdate(object sender, string e)
        {
            try
            {
                // Runs on the hub's thread, so the list is changed on the UI thread, in turn with the
                // other sales jobs; it is copied so later additions do not change what is shown.
                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                {
                    currentSales.AddRange(JsonConvert.DeserializeObject<List<SaleData>>(e));
                    SalesUpdates(currentSales.ToList(), true);
                }, Avalonia.Threading.DispatcherPriority.Normal);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to process UDP message - content: " + e);
            }
        }
        /// <summary>
        /// Example: with 3 sales, the oldest is dropped and the remaining 2 are shown at once, with
        /// no flash. With 1 or 0 sales, SalesUpdates is called with null, which clears the screen
        /// and the list.
        /// </summary>
        private void RemoveASale()
        {
            if (currentSales.Count > 1)
            {
                currentSales.RemoveAt(0);
                SalesUpdates(currentSales.ToList());
                return;
            }
            SalesUpdates();
        }
        /// <summary>
        /// Null or empty sales clear the screen. newSale true flashes the status first and shows the
        /// list after the delay; false shows the list at once.
        /// </summary>
        private void SalesUpdates(List<SaleData> sales = null, bool newSale = false)
        {
            // InvokeAsync queues the work, so when called from the UI thread it runs after the
            // current job finishes.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (sales != null && sales.Any())
                {
                    VMSales.SetSalesItems(sales);
                    VMMain.ClearContent();
                    // A new sale arriving while a video plays full-screen cancels the video's play
                    // timer before the split layout is shown.
                    if (VMAds.PlayVideoEnabled && VMAds.DisplaySide == Sides.FULL)
                    {
                        if (newSale)
                        {
                            VMAds.CancelPlayTimer();
                        }
                    }
                    VMSales.DisplaySide = salesSide;
                    VMAds.DisplaySide = adsSide;
                    if (newSale)
                    {
                        FlashStatus(sales);
                    }
                    else
                    {
                        VMMain.SetContent(VMSales, VMAds);
                    }
                    // This checks currentSales, not the sales argument. Example: with 1 sale the
                    // timer starts, blocking removal for 30 seconds. With 2 or more sales it is
                    // not restarted.
                    if (currentSales.Count < 2)
                    {
                        clearTimer.Start();
                    }
                }
                else
                {
                    ClearSales();
                }
            });
        }
        /// <summary>
        /// Returns the ads to full screen. Emptying currentSales means the next UDP message starts
        /// a fresh list.
        /// </summary>
        private void ClearSales()
        {
            VMSales.ClearSalesItems();
            VMMain.ClearContent();
            VMAds.DisplaySide = Sides.FULL;
            VMMain.SetContent(VMAds);
            currentSales.Clear();
        }
        /// <summary>
        /// async void so the UI-thread caller is not held during the delay; the sales list replaces
        /// the status after StatusFlashDelay seconds, e.g. 3 gives 3000 ms. currentSales already
        /// holds these sales, and any that came or went during the delay.
        /// </summary>
        private async void FlashStatus(List<SaleData> sales)
        {
            if (sales.Any())
            {
                // The newest sale decides the flash. Canceled shows the canceled look, otherwise
                // the sold look. The Any check guarantees last is not null.
                SaleData last = sales.LastOrDefault();
                VMStatus.SetStatus(last.Canceled);
                VMStatus.DisplaySide = salesSide;
                VMMain.SetContent(VMStatus, VMAds);
                await Task.Delay(statusDelay * 1000);
            }
            // With an empty list this runs at once, with no flash or delay.
            VMMain.SetContent(VMSales, VMAds);
        }
        /// <summary>
        /// No keys are handled.
        /// </summary>
        public void KeyUpHandler(Key key)
        {
            
        }
        private void MessageRequest(NotificationMessage<PromotionsMessage> msg)
        {
            CheckForPromotions(msg.Content.Type);
        }
        /// <summary>
        /// NEW_PROMOTION only reloads promotions. END_OF_PROMOTIONS reloads and swaps sides, for
        /// example sales LEFT and ads RIGHT become sales RIGHT and ads LEFT. Any other type skips
        /// both steps. Every type then removes a sale when the timer is not running.
        /// </summary>
        private void CheckForPromotions(MessageType type)
        {
            if (type == MessageType.NEW_PROMOTION)
            {
                GetPromotions();
            }
            if (type == MessageType.END_OF_PROMOTIONS)
            {
                GetPromotions();
                if (salesSide == Sides.LEFT)
                {
                    salesSide = Sides.RIGHT;
                    adsSide = Sides.LEFT;
                }
                else
                {
                    salesSide = Sides.LEFT;
                    adsSide = Sides.RIGHT;
                }
            }
            if (!clearTimer.Enabled)
            {
                RemoveASale();
            }
        }
        public void HandleShutdown()
        {
            // The null check covers shutdown before Init has run.
            if (VMAds != null)
            {
                VMAds.HandleShutdown();
            }
        }
    }
}
