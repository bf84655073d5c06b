using System;
using System.Globalization;
using System.Linq;
using SecondScreen.Database;

namespace SecondScreen.Configuration
{
    /// <summary>
    /// The device's settings. Each one is a row of the Settings table named after its property; a
    /// setting that is not stored keeps the value given here.
    /// </summary>
    public class SecondScreenConfiguration
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public string Name { get; set; } = Environment.MachineName;
        public string MiddlewareUri { get; set; } = string.Empty;
        public string MiddlewareUsername { get; set; }
        public string MiddlewarePassword { get; set; }
        /// <summary>
        /// Intervals in seconds; 0 disables that middleware worker.
        /// </summary>
        public int MiddlewareSendHeartbeat { get; set; } = 60;
        public int MiddlewareSendMessages { get; set; } = 60;
        public int MiddlewareUpdatePromotions { get; set; } = 300;
        /// <summary>
        /// 0 starts no UDP listener.
        /// </summary>
        public int UDPPort { get; set; } = 5000;
        public int ImageDisplayTime { get; set; } = 10;
        public int StatusFlashDelay { get; set; } = 3;

        /// <summary>
        /// Reads the stored settings into this instance and returns it. A row that names no setting,
        /// or whose value does not convert, is logged and skipped.
        /// </summary>
        public SecondScreenConfiguration LoadFromDB()
        {
            using (var db = new EFDBContext())
            {
                foreach (Setting setting in db.Settings.ToList())
                {
                    try
                    {
                        var property = GetType().GetProperty(setting.Name);
                        property.SetValue(this, Convert.ChangeType(setting.Value, property.PropertyType, CultureInfo.InvariantCulture));
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Unable to load setting {setting.Name}");
                    }
                }
            }
            return this;
        }
    }
}
