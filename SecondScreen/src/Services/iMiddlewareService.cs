using System;

namespace SecondScreen.Services
{
    /// <summary>
    /// The background link to the middleware server.
    /// </summary>
    public interface iMiddlewareService
    {
        event EventHandler PromotionUpdate;
        event EventHandler RestartServices;
        void Start();
        void Stop();
    }
}
