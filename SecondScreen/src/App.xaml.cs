using System;
using System.Linq;
using Avalonia;
using Avalonia.ReactiveUI;
using SecondScreen.Configuration;
using SecondScreen.Database;
using SecondScreen.Services;
using SecondScreen.ViewModels;
using SecondScreen.Views;
using UDPMessagesHub;
using Avalonia.Markup.Xaml;
using GalaSoft.MvvmLight.Ioc;
using NLog;
using NLog.Layouts;

namespace SecondScreen
{
    /// <summary>
    /// Composition root. The configuration is loaded first because the middleware service and the
    /// message hub both take it in their constructors.
    /// </summary>
    public class App : Avalonia.Application
    {
        public SecondScreenConfiguration secondScreenConfiguration;

        public iMiddlewareService middlewareService;

        public iMessagesHub messagesHub;

        public MainWindowViewModel mainWindowViewModel;

        public MainWindow main;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        // Get the logger
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public override void OnFrameworkInitializationCompleted()
        {
            LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(System.IO.Path.Combine(AppContext.BaseDirectory, "logconfig.nlog"));
            // The serial number variable is used in the - logconfig.nlog file.
            LogManager.Configuration.Variables["SerialNumber"] = new SimpleLayout(EnvironmentService.GetMacAddress());

            // This is subscribed before the database load and the service starts, so an exception
            // that escapes them unhandled is still logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Create a new local app configuration
            // This configuration is loaded from the database
            secondScreenConfiguration = new SecondScreenConfiguration()
                .LoadFromDB();

            // Start the middleware service
            middlewareService = new MiddlewareService(secondScreenConfiguration);
            middlewareService.RestartServices += MiddlewareService_RestartServices;
            middlewareService.Start();

            // Start the UDP Messages Hub
            messagesHub = new MessagesHub(secondScreenConfiguration);
            messagesHub.Start();

            // Register all the services needed for the application.
            this.Resources["ViewModelLocator"] = new ViewModelLocator();

            // Track the main view model of the application
            // StyledElement.DataContext is propagated down the logical tree to all styled elements as it is set
            mainWindowViewModel = SimpleIoc.Default.GetInstance<MainWindowViewModel>();
            // Init runs before the window exists, so the view model is ready when it becomes the
            // window's DataContext.
            mainWindowViewModel.Init();

            // Create a new main window
            main = new MainWindow
            {
                DataContext = mainWindowViewModel,
                WindowState = Avalonia.Controls.WindowState.Maximized,
                SystemDecorations = Avalonia.Controls.SystemDecorations.None
            };

            // Program starts a classic desktop lifetime, so the first branch applies. Under any
            // other lifetime the window is built but never shown.
            if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = main;
            }
            else if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = main;
            }

            // Store a reference to the main window in the main function
            Program.WindowMain = main;

            base.OnFrameworkInitializationCompleted();
        }
        
        /// <summary>
        /// SoftReboot: the middleware loops end and start again.
        /// </summary>
        private void MiddlewareService_RestartServices(object sender, EventArgs e)
        {
            middlewareService.Stop();
            middlewareService.Start();
        }

        /// <summary>
        /// This only logs. The runtime still ends the process after the handler returns.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            logger.Error((Exception)e.ExceptionObject, "An unhandled exception has been thrown");
        }

    }
}
