/*
 * Plays a rotating list of promotions: images and the logo are shown through a bound bitmap, and
 * videos are played by an external mplayer process. Two one-shot timers drive the loop. The play
 * timer runs for the length of the current item; when it fires, PlayTimeEnded stops playback,
 * blanks the image and starts a 3 second delay timer. When the delay fires, the next index is
 * chosen and that promotion is shown on the UI thread, which in turn starts the play timer again.
 * At the end of the list, or when there is none, the logo is shown and a message asks for
 * promotions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using GalaSoft.MvvmLight;
using SecondScreen.Configuration;
using SecondScreen.Database;
using SecondScreen.Models;
using SecondScreen.Services;
using SecondScreen.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;

namespace SecondScreen.ViewModels
{
    public class AdsViewModel : ViewModelBase, IVMProperties
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private Bitmap _adImage;
        private string _videoPath;
        private bool _playVideoEnabled;
        private Sides _displaySide;
        private List<PromotionData> _promotions;

        /// <summary>
        /// Both bitmaps are loaded once from the Images folder beside the running assembly. The
        /// AdImage setter never disposes them, so they can be shown again and again.
        /// </summary>
        private readonly Bitmap Blank = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/Blank.png");
        private readonly Bitmap logoImage = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/DefaultBadgeLogo.png");
        /// <summary>
        /// One-shot timer for how long the current item stays up. For images it is the display
        /// seconds times 1000; for videos it is the measured length.
        /// </summary>
        private Timer playTimer;
        /// <summary>
        /// One-shot 3 second gap between the end of one item and the start of the next.
        /// </summary>
        private Timer delayTimer;
        private VideoViewer videoWindow;
        /// <summary>
        /// Play timer interval in ms, computed by PlayVideo.
        /// </summary>
        private int time;
        /// <summary>
        /// Starts at -1 so the first advance selects item 0. It may equal Promotions.Count, which
        /// selects the logo-and-refresh step.
        /// </summary>
        private int currentPromoIndex = -1;
        /// <summary>
        /// Seconds, copied from configuration once in the constructor, so later configuration
        /// changes are not seen.
        /// </summary>
        private int imageDisplayTime;
        /// <summary>
        /// Scratch state for PlayVideo. It first holds the video size read from mplayer, then the
        /// on-screen size and position passed back to mplayer.
        /// </summary>
        private int width;
        private int height;
        private int halfScreen;
        private int horizontalPos;
        private double timeRaw;
        private string[] data;
        private string digits;
        private string info;
        private string verticalPos;
        private string playerLocation;

        private SecondScreenConfiguration config;
        public Bitmap AdImage
        {
            get { return _adImage; }
            set
            {
                // A decoded promotion image is released when it is replaced; Blank and the logo
                // are kept for reuse.
                if (_adImage != null && _adImage != value && _adImage != Blank && _adImage != logoImage)
                {
                    _adImage.Dispose();
                }
                _adImage = value;
                RaisePropertyChanged(nameof(AdImage));
            }
        }

        public string VideoPath
        {
            get { return _videoPath; }
            set
            {
                _videoPath = value;
                RaisePropertyChanged(nameof(VideoPath));
            }
        }

        /// <summary>
        /// True between SetVideo and the next DisplayImage; PlayVideo checks it after its delay.
        /// </summary>
        public bool PlayVideoEnabled
        {
            get { return _playVideoEnabled; }
            private set
            {
                _playVideoEnabled = value;
            }
        }
        public Sides DisplaySide
        {
            get { return _displaySide; }
            set
            {
                _displaySide = value;
                RaisePropertyChanged(nameof(DisplaySide));
            }
        }

        /// <summary>
        /// The list can be replaced at any time. The index walk reads Count on each advance, so
        /// after a switch to a shorter list an index beyond the end wraps to 0.
        /// </summary>
        public List<PromotionData> Promotions
        {
            get { return _promotions; }
            set
            {
                _promotions = value;
                RaisePropertyChanged(nameof(Promotions));
            }
        }

        public AdsViewModel(SecondScreenConfiguration secondScreenConfiguration)
        {
            config = secondScreenConfiguration;
            Promotions = new List<PromotionData>();
            PlayVideoEnabled = false;

            // Every video promotion is written to this one temp file, overwriting the previous
            // one.
            VideoPath = Path.GetTempPath() + "Advertisement.mp4";

            // The interval is set per item before each Start.
            playTimer = new Timer
            {
                AutoReset = false
            };
            playTimer.Elapsed += new ElapsedEventHandler(PlayTimer_Elapsed);
            delayTimer = new Timer
            {
                Interval = 3000,
                AutoReset = false
            };
            delayTimer.Elapsed += new ElapsedEventHandler(DelayTimer_Elapsed);
            imageDisplayTime = config.ImageDisplayTime;
        }

        public void DisplayLogo()
        {
            DisplayImage(logoImage);
        }

        /// <summary>
        /// The new bitmap is disposed by the AdImage setter once another image replaces it.
        /// </summary>
        public void DisplayImage(string path)
        {
            DisplayImage(new Bitmap(path));
        }

        /// <summary>
        /// Starts the play timer for the configured seconds, e.g. 10 gives 10000 ms. Clearing
        /// PlayVideoEnabled makes a PlayVideo still in its delay skip playback.
        /// </summary>
        public void DisplayImage(Bitmap bmp)
        {
            AdImage = bmp;
            PlayVideoEnabled = false;
            playTimer.Interval = imageDisplayTime * 1000;
            playTimer.Start();
        }

        /// <summary>
        /// Only prepares playback: it blanks the image so nothing covers the video and marks video
        /// as enabled. It starts no timer; PlayVideo does that.
        /// </summary>
        public void SetVideo(string path)
        {
            PlayVideoEnabled = true;
            AdImage = Blank;
            VideoPath = path;
        }

        /// <summary>
        /// Ends the current item early; the next one follows after the usual 3 second gap.
        /// </summary>
        public void CancelPlayTimer()
        {
            playTimer.Stop();
            PlayTimeEnded();
        }

        /// <summary>
        /// Because this is async void, callers do not wait for it and get none of its exceptions.
        /// After one second it reads the video's size and length, places the player over the chosen
        /// part of the main window, and sets the play timer to the video length.
        /// </summary>
        public async void PlayVideo()
        {
            await Task.Delay(1000);
            // Checked after the delay, so a DisplayImage call during that second cancels playback.
            if (PlayVideoEnabled)
            {
                Rect bounds = Program.WindowMain.Bounds;

                if (Program.IsRunningInLinux())
                {
                    digits = string.Empty;
                    width = 0;
                    height = 0;
                    time = 0;
                    // Runs mplayer with -identify and null outputs to read the file's properties
                    // without playing it; the path is quoted for the shell.
                    info = ShellService.Bash($"mplayer -vo null -ao null -identify -frames 0 {QuoteForShell(VideoPath)}");

                    // Splitting on '=' leaves each key at the end of one piece and its value at
                    // the start of the next, where the first number is taken.
                    data = info.Split('=');
                    // Width, height and time stay zero if these keys are missing. A key in the last
                    // piece would read past the array end.
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (data[i].Contains("ID_VIDEO_WIDTH"))
                        {
                            digits = Regex.Match(data[i + 1], @"\d+").Value;
                            if (!int.TryParse(digits, out width))
                            {
                                width = 0;
                            }
                        }
                        if (data[i].Contains("ID_VIDEO_HEIGHT"))
                        {
                            digits = Regex.Match(data[i + 1], @"\d+").Value;
                            if (!int.TryParse(digits, out height))
                            {
                                height = 0;
                            }
                        }
                        if (data[i].Contains("ID_LENGTH"))
                        {
                            // The length needs a decimal point. '12.50' gives (12.50 + 1) * 1000 =
                            // 13500 ms, while a bare '12' does not match and falls back to 30000
                            // ms.
                            digits = Regex.Match(data[i + 1], @"\d+\.\d+").Value;
                            if (double.TryParse(digits, out timeRaw))
                            {
                                time = (int)((timeRaw + 1) * 1000);
                            }
                            else
                            {
                                time = 30000;
                            }
                        }
                    }
                    // Any missing or unreadable value skips playback, and the item lasts only 5
                    // seconds.
                    if (width > 0 && height > 0 && time > 0)
                    {
                        halfScreen = (int)bounds.Width / 2;
                        // Landscape video. In half-screen mode it gets a 16:9 box half the window
                        // wide: a 1920 wide window gives 960 x 539 at x = 0 or x = 960, with
                        // vertical position 50%. FULL fills the window.
                        if (width > height)
                        {
                            verticalPos = "50%";
                            switch (DisplaySide)
                            {
                                case Sides.FULL:
                                    width = (int)bounds.Width;
                                    height = (int)bounds.Height;
                                    horizontalPos = 0;
                                    break;

                                default:
                                    width = halfScreen;
                                    height = (int)(width / 1.77778);
                                    if (DisplaySide == Sides.LEFT)
                                    {
                                        horizontalPos = 0;
                                    }
                                    else if (DisplaySide == Sides.RIGHT)
                                    {
                                        horizontalPos = width;
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Portrait video uses the full window height and a width of height /
                            // 1.77778, so 1080 gives 607. In a 1920 wide window it is centred in
                            // its half (x = 176 or 1136) or across the whole width (x = 656), at
                            // the top.
                            verticalPos = "0%";
                            height = (int)bounds.Height;
                            width = (int)(height / 1.77778);
                            switch (DisplaySide)
                            {
                                case Sides.LEFT:
                                    horizontalPos = (halfScreen - width) / 2;
                                    break;

                                case Sides.RIGHT:
                                    horizontalPos = ((halfScreen - width) / 2) + halfScreen;
                                    break;

                                case Sides.FULL:
                                    horizontalPos = (int)((bounds.Width - width) / 2);
                                    break;
                            }
                        }

                        // The trailing & runs mplayer in the background with its output discarded.
                        // The play timer, whose end step kills the process, ends the item.
                        ShellService.Bash(
                            $"mplayer -x {width} -y {height} -geometry {horizontalPos}:{verticalPos} -noborder {QuoteForShell(VideoPath)} </dev/null &>/dev/null &"
                        );
                    }
                    else
                    {
                        time = 5000;
                    }
                }
                else
                {
                    // On other platforms a borderless window covers the chosen half or the whole
                    // main window, and mplayer draws into it through the window handle.
                    Console.WriteLine("Linux Not Found, running for Windows");
                    videoWindow = new VideoViewer();
                    var handle = (int)videoWindow.GetHandle();
                    videoWindow.Background = Avalonia.Media.Brushes.Black;
                    videoWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                    videoWindow.WindowState = WindowState.Normal;
                    videoWindow.SystemDecorations = Avalonia.Controls.SystemDecorations.None;
                    videoWindow.ShowInTaskbar = false;
                    if (DisplaySide != Sides.FULL)
                    {
                        videoWindow.Width = bounds.Width / 2;
                        videoWindow.Height = bounds.Height;
                        if (DisplaySide == Sides.LEFT)
                        {
                            videoWindow.Position = new Avalonia.PixelPoint(0, 0);
                        }
                        else if (DisplaySide == Sides.RIGHT)
                        {
                            videoWindow.Position = new Avalonia.PixelPoint((int)videoWindow.Width, 0);
                        }
                    }
                    else
                    {
                        videoWindow.Width = bounds.Width;
                        videoWindow.Height = bounds.Height;
                        videoWindow.Position = new Avalonia.PixelPoint(0, 0);
                    }
                    videoWindow.ZIndex = 2;
                    videoWindow.Show();

                    playerLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\MPlayer\mplayer.exe";
                    LibMPlayerCommon.MPlayer mPlayer = new LibMPlayerCommon.MPlayer(handle, LibMPlayerCommon.MplayerBackends.ByHwnd, playerLocation);
                    mPlayer.Play(VideoPath);
                    // The reported file length plus 3, times 1000, becomes the play timer
                    // interval.
                    time = (mPlayer.CurrentPlayingFileLength() + 3) * 1000;
                }
                // Stopping before starting restarts the countdown with the new interval.
                playTimer.Stop();
                playTimer.Interval = time;
                playTimer.Start();
            }
            else
            {
                Console.WriteLine("Player Not Enabled!");

            }
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each ' inside into '\'' so the shell reads
        /// one literal word. For example, a'b becomes 'a'\''b' and null becomes ''.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }


        #region Promotions

        /// <summary>
        /// System.Timers events run off the UI thread. The advance and display set bound properties
        /// and may open a window, so they are posted to the dispatcher.
        /// </summary>
        private void DelayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                GetNextPromoIndex();
                GetNextPromotion();
            }, Avalonia.Threading.DispatcherPriority.Normal
            );
        }

        private void PlayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PlayTimeEnded();
        }

        /// <summary>
        /// Also used to cut an item short. It kills the player, closes any video window and blanks
        /// the image on the UI thread, and restarts the 3 second gap.
        /// </summary>
        private void PlayTimeEnded()
        {
            // Processes are matched by name, so every process named mplayer is ended, including
            // the one started in the background on Linux.
            foreach (var process in Process.GetProcessesByName("mplayer"))
            {
                process.Kill();
            }
            if (videoWindow != null)
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    videoWindow.Close();
                }, Avalonia.Threading.DispatcherPriority.Normal
                );
            }
            // Stopping before starting restarts the 3 second gap from zero even if it was already
            // counting.
            delayTimer.Stop();
            delayTimer.Start();
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                AdImage = Blank;
            }, Avalonia.Threading.DispatcherPriority.Normal
            );
        }

        /// <summary>
        /// Moves the index one step, letting it reach Count once: with Count 2 the walk is -1, 0,
        /// 1, 2 (logo), then GetNextPromotion resets it to -1. The branch to 0 runs only when the
        /// index is already beyond Count, e.g. index 3 with Count 2 gives 0. An override sets the
        /// index directly.
        /// </summary>
        private void GetNextPromoIndex(int? overrideValue = null)
        {
            if (overrideValue.HasValue)
            {
                currentPromoIndex = overrideValue.Value;
                return;
            }

            if (currentPromoIndex < Promotions.Count())
            {
                currentPromoIndex++;
            }
            else
            {
                currentPromoIndex = 0;
            }
        }

        /// <summary>
        /// Shows the item at the current index and sends a message for the case taken.
        /// END_OF_CURRENT_PROMOTION goes out when an item starts, END_OF_PROMOTIONS past the end,
        /// and GET_PROMOTIONS for an empty list.
        /// </summary>
        private void GetNextPromotion()
        {
            if (Promotions.Any())
            {
                // When the index is past the end, the logo is shown and END_OF_PROMOTIONS asks for
                // a new list; the index goes before the first item, so the next tick shows item 0.
                if (currentPromoIndex < Promotions.Count())
                {
                    DisplayPromotion(Promotions.ElementAtOrDefault(currentPromoIndex));
                    MessengerInstance.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<PromotionsMessage>(
                        new PromotionsMessage() { Type = MessageType.END_OF_CURRENT_PROMOTION }, "PromotionEnded"));
                }
                else
                {
                    DisplayPromotion(null, true);
                    MessengerInstance.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<PromotionsMessage>(
                        new PromotionsMessage() { Type = MessageType.END_OF_PROMOTIONS }, "GetPromotions"));
                    GetNextPromoIndex(-1);
                }
            }
            else
            {
                // For an empty list it shows the logo, sends a request for promotions and resets
                // the index, so the first item of a new list comes next.
                DisplayPromotion(null, true);
                MessengerInstance.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<PromotionsMessage>(
                    new PromotionsMessage() { Type = MessageType.GET_PROMOTIONS }, "GetPromotions"));
                GetNextPromoIndex(-1);
            }
        }

        /// <summary>
        /// With displayLogo false, item must not be null. An item that cannot be shown is logged and
        /// the 3 second gap starts again, so the cycle goes on with the next one.
        /// </summary>
        private void DisplayPromotion(PromotionData item, bool displayLogo = false)
        {
            try
            {
                if (displayLogo)
                {
                    DisplayImage(logoImage);
                }
                else
                {
                    if (item.PromotionType == PlacementTypes.IMAGE || item.PromotionType == PlacementTypes.ADVERTISEMENT)
                    {
                        using MemoryStream ms = new(item.Data);
                        // The bitmap is decoded while the stream is open; the stream is disposed
                        // when this block exits.
                        Bitmap bmp = new(ms);
                        DisplayImage(bmp);
                    }
                    else if (item.PromotionType == PlacementTypes.VIDEO)
                    {
                        // PlayVideo is not awaited and returns at its first await, so failures
                        // after its delay do not reach the catch below.
                        ConverterService.ByteArrayToFile(VideoPath, item.Data);
                        SetVideo(VideoPath);
                        PlayVideo();
                    }
                    else
                    {
                        // Any other placement type shows the logo for the image display time.
                        DisplayImage(logoImage);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error displaying promotion or logo");
                delayTimer.Start();
            }
        }
        #endregion

        /// <summary>
        /// Ends playback at exit by killing processes named mplayer and closing the video window
        /// directly, without the dispatcher. It starts no timer.
        /// </summary>
        public void HandleShutdown()
        {
            foreach (var process in Process.GetProcessesByName("mplayer"))
            {
                process.Kill();
            }
            if (videoWindow != null)
            {
                videoWindow.Close();
            }
        }
    }
}
