/*
 * Registers factories for the view models in SimpleIoc's default container. The services each
 * factory needs come from the running App. The factories read the properties only when a view
 * model is first resolved, and GetInstance without a key returns one cached instance per type.
 * That is why MainWindowViewModel.Init and the other callers share the same child view models.
 */
using SecondScreen.Configuration;
using SecondScreen.Services;
using UDPMessagesHub;
using GalaSoft.MvvmLight.Ioc;
using Avalonia;

namespace SecondScreen.ViewModels
{
    public class ViewModelLocator
    {
        public SecondScreenConfiguration secondScreenConfiguration { get; set; }
        public iMiddlewareService middlewareService { get; set; }
        public iMessagesHub messagesHub { get; set; }
        public ViewModelLocator()
        {
            SubscribeServices();
            SimpleIoc.Default.Register<MainWindowViewModel>(() =>
            {
                return new MainWindowViewModel(middlewareService, messagesHub, secondScreenConfiguration);
            });
            SimpleIoc.Default.Register<AdsViewModel>(() =>
            {
                return new AdsViewModel(secondScreenConfiguration);
            });
            SimpleIoc.Default.Register<MainViewModel>(() =>
            {
                return new MainViewModel();
            });
            SimpleIoc.Default.Register<SalesViewModel>(() =>
            {
                return new SalesViewModel();
            });
            SimpleIoc.Default.Register<StatusFlashViewModel>(() =>
            {
                return new StatusFlashViewModel();
            });
        }
        private void SubscribeServices()
        {
            // The cast throws InvalidCastException unless Application.Current is App. The services
            // must already be set on App before the locator is constructed.
            secondScreenConfiguration = ((App)Application.Current).secondScreenConfiguration;
            middlewareService = ((App)Application.Current).middlewareService;
            messagesHub = ((App)Application.Current).messagesHub;
        }
    }
}
