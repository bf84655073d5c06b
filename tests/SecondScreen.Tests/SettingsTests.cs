/*
 * Checks that LoadFromDB returns the settings TestApp stored, then replaces them all with one
 * unparsable UDPPort so the defaults must stand.
 */
using Avalonia.Headless.XUnit;
using SecondScreen.Configuration;
using SecondScreen.Database;
using Xunit;

namespace SecondScreen.Tests
{
    public class SettingsTests
    {
        [AvaloniaFact]
        public void LoadFromDB_ReturnsStoredSettings_AndKeepsDefaultsForTheRest()
        {
            var stored = new SecondScreenConfiguration().LoadFromDB();
            Assert.Equal(TestApp.DeviceName, stored.Name);
            Assert.Equal(TestApp.UdpPort, stored.UDPPort);
            Assert.Equal(2, stored.StatusFlashDelay);

            using (var db = new EFDBContext())
            {
                db.Settings.RemoveRange(db.Settings);
                db.Settings.Add(new Setting { Name = "UDPPort", Value = "many" });
                db.SaveChanges();
            }
            var defaults = new SecondScreenConfiguration().LoadFromDB();
            Assert.Equal(new SecondScreenConfiguration().UDPPort, defaults.UDPPort);
            // With its row gone, ImageDisplayTime falls back to 10 instead of the 1 TestApp
            // stored.
            Assert.Equal(10, defaults.ImageDisplayTime);
        }
    }
}
