/*
 * Drives the running App's middleware service against the stub TestApp started, and checks the
 * results by asking the stub what it kept and by reading the database through EFDBContext. The App
 * keeps running across tests, so each test first reads a count, such as heartbeats or message
 * batches, and then asserts only on what came after. Timings lean on the short intervals TestApp
 * stores, so waits of six to ten seconds cover several passes of each loop. The last test builds
 * services of its own under other device names, so their records at the stub stay apart from
 * TestScreen's.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Newtonsoft.Json.Linq;
using SecondScreen.Configuration;
using SecondScreen.Database;
using SecondScreen.Services;
using Xunit;

namespace SecondScreen.Tests
{
    /// <summary>
    /// The App's middleware service against the stand-in, and services of their own.
    /// </summary>
    public class MiddlewareTests
    {
        /// <summary>
        /// The stub serializes with camel-cased names, hence "heartbeats". A name it has never seen
        /// still gets an empty record from GetOrAdd, so this returns an empty list rather than
        /// failing.
        /// </summary>
        private static List<DateTime> Heartbeats(string name = TestApp.DeviceName)
        {
            return TestApp.Received(name)["heartbeats"].Select(x => (DateTime)x).ToList();
        }

        private static int MetadataCount()
        {
            return ((JArray)TestApp.Received()["metadata"]).Count;
        }

        /// <summary>
        /// Writes the messages straight into the database so the App's own send pass picks them up.
        /// The returned entities carry the Ids filled in by SaveChanges, which Processed needs. The
        /// type function lets a test give single messages an empty MessageType.
        /// </summary>
        private static List<Message> StoreMessages(int count, Func<int, string> type)
        {
            var messages = Enumerable.Range(0, count).Select(i => new Message { MessageType = type(i), MessageTime = DateTime.Now, Receipient = "office", Subject = "Till " + i, Body = "Body " + i }).ToList();
            using (var db = new EFDBContext())
            {
                db.Messages.AddRange(messages);
                db.SaveChanges();
            }
            return messages;
        }

        /// <summary>
        /// True only when every listed message's ProcessedDate presence matches the flag; with
        /// processed false, every message must still be unsent. For an empty list, All gives true.
        /// </summary>
        private static bool Processed(IEnumerable<Message> messages, bool processed)
        {
            using (var db = new EFDBContext())
            {
                var ids = messages.Select(m => m.Id).ToList();
                // AsEnumerable moves the null check on ProcessedDate into memory after only the
                // matching rows have been loaded.
                return db.Messages.Where(m => ids.Contains(m.Id)).AsEnumerable().All(m => (m.ProcessedDate != null) == processed);
            }
        }

        [AvaloniaFact]
        public void Heartbeat_ArrivesEachInterval_AndDataSyncResendsMetadata()
        {
            int before = Heartbeats().Count;
            // Three new heartbeats must come within six seconds, and the gap between the last two
            // must be near the one-unit interval TestApp stores.
            Assert.True(TestApp.WaitFor(() => Heartbeats().Count >= before + 3, 6));
            var times = Heartbeats();
            Assert.InRange((times[^1] - times[^2]).TotalSeconds, 0.8, 2.5);

            int metadata = MetadataCount();
            // Unchanged metadata is not resent on its own, so exactly one extra post shows that
            // DataSync forced it.
            TestApp.QueueCommand("DataSync");
            Assert.True(TestApp.WaitFor(() => MetadataCount() == metadata + 1, 6));
        }

        [AvaloniaFact]
        public void Commands_SoftRebootKeepsOneLoop_HardRebootRunsReboot_UnknownIsLogged()
        {
            TestApp.QueueCommand("SoftReboot");
            TestApp.Pause(3);
            // The three-second pause lets the restart settle first. At one heartbeat per interval,
            // five seconds give about five heartbeats, and two loops running side by side would
            // give about twice as many, which is above the bound of six.
            int before = Heartbeats().Count;
            TestApp.Pause(5);
            Assert.InRange(Heartbeats().Count - before, 3, 6);

            // TestApp put stubs/bin first on PATH, so reboot must resolve to the script there
            // before HardReboot is sent. The test then expects that script to write "reboot
            // requested" to the file TestApp named in REBOOT_LOG.
            Assert.Contains("/stubs/bin/reboot", ShellService.Bash("command -v reboot"));
            TestApp.QueueCommand("HardReboot");
            Assert.True(TestApp.WaitFor(() => File.Exists(TestApp.RebootLog) && File.ReadAllText(TestApp.RebootLog).Contains("reboot requested"), 6));

            TestApp.QueueCommand("Dance");
            string log = Path.Combine(AppContext.BaseDirectory, "logs", "SecondScreen.log");
            Assert.True(TestApp.WaitFor(() => File.ReadAllText(log).Contains("Unknown command Dance received"), 6));
        }

        [AvaloniaFact]
        public void Metadata_IsSentOnlyWhenItChanged()
        {
            // At least one metadata post must have arrived. Three further heartbeats with no
            // change in the count show that unchanged metadata is not sent again.
            Assert.True(TestApp.WaitFor(() => MetadataCount() > 0, 6));
            int count = MetadataCount();
            int heartbeats = Heartbeats().Count;
            Assert.True(TestApp.WaitFor(() => Heartbeats().Count >= heartbeats + 3, 6));
            Assert.Equal(count, MetadataCount());
            var metadata = TestApp.Received()["metadata"].Last();
            Assert.Equal(EnvironmentService.GetMacAddress(), (string)metadata["macAddress"]);
            Assert.False(string.IsNullOrEmpty((string)metadata["version"]));
        }

        [AvaloniaFact]
        public void Messages_GoInBatchesOfTen_AndAreMarkedProcessed()
        {
            // The count of batches kept before this test lets Skip ignore batches sent by earlier
            // tests.
            int batches = ((JArray)TestApp.Received()["messages"]).Count;
            var messages = StoreMessages(25, i => "Alert");
            Assert.True(TestApp.WaitFor(() => Processed(messages, true), 6));
            var sent = TestApp.Received()["messages"].Skip(batches).ToList();
            // 25 messages split as 10, 10 and 5. The first batch starts with "Till 0", so the
            // messages are sent in the order they were stored.
            Assert.Equal(new[] { 10, 10, 5 }, sent.Select(batch => ((JArray)batch).Count));
            Assert.Equal("Till 0", (string)sent[0][0]["Subject"]);
        }

        [AvaloniaFact]
        public void Messages_RefusedByTheServer_StayUnsentForTheNextPass()
        {
            // Message 11 has an empty type. It lands in the second batch with message 10, and the
            // stub refuses that whole batch with 400, while the first ten go through.
            var messages = StoreMessages(12, i => i == 11 ? "" : "Alert");
            Assert.True(TestApp.WaitFor(() => Processed(messages.Take(10), true), 6));
            // The pause allows further passes, after which both messages in the refused batch must
            // still be unsent.
            TestApp.Pause(2.5);
            Assert.True(Processed(messages.Skip(10), false));

            using (var db = new EFDBContext())
            {
                // Once the type is set, the next pass must send the two held-back messages.
                db.Messages.Single(m => m.Id == messages[11].Id).MessageType = "Alert";
                db.SaveChanges();
            }
            Assert.True(TestApp.WaitFor(() => Processed(messages, true), 6));
        }

        [AvaloniaFact]
        public void Promotions_FollowTheServer_WithTheirFiles()
        {
            string added = Path.Combine(TestApp.PromotionsFolder, "added.png");
            Promotion Find()
            {
                using (var db = new EFDBContext())
                {
                    // The projection loads DataFile while the context is open. FirstOrDefault
                    // gives null once the promotion is gone.
                    return db.Promotions.Where(p => p.Title == "added.png").Select(p => new Promotion { Id = p.Id, PlacementType = p.PlacementType, DataFileGuid = p.DataFileGuid, DataFile = p.DataFile }).FirstOrDefault();
                }
            }

            // The stub lists every image file in its folder on each call, so copying the file
            // there is enough for the App's next promotions pass to fetch it.
            File.Copy(Path.Combine(TestApp.DataFolder, "added.png"), added);
            Assert.True(TestApp.WaitFor(() => Find()?.DataFile != null, 10));
            Assert.Equal(PlacementTypes.IMAGE, Find().PlacementType);
            Assert.Equal(File.ReadAllBytes(added), Find().DataFile.Data);

            string oldGuid = Find().DataFileGuid;
            // New bytes give a new MD5-based GUID, so the App must fetch the new file and drop the
            // old DataFile row.
            File.Copy(Path.Combine(TestApp.DataFolder, "first.png"), added, true);
            Assert.True(TestApp.WaitFor(() => Find()?.DataFile != null && Find().DataFileGuid != oldGuid, 10));
            Assert.Equal(File.ReadAllBytes(added), Find().DataFile.Data);
            using (var db = new EFDBContext())
            {
                Assert.False(db.DataFiles.Any(d => d.Id == oldGuid));
            }

            // With the file gone, the stub no longer lists it, and the App must remove the
            // promotion.
            File.Delete(added);
            Assert.True(TestApp.WaitFor(() => Find() == null, 10));
        }

        [AvaloniaFact]
        public void LocalFile_IsStoredAsPngOrAsItsBytes_UnderANewGuid()
        {
            // Calls AddOrUpdatePromotion directly with a local file path and no server. The
            // results are read from the change tracker, which holds the added entities whether or
            // not they were saved.
            var service = new MiddlewareService(new SecondScreenConfiguration());
            using (var db = new EFDBContext())
            {
                var image = new PromotionDTO { Id = 900001, PlacementType = (int)PlacementTypes.IMAGE, Title = "photo", DataFileGuid = Guid.NewGuid() };
                var video = new PromotionDTO { Id = 900002, PlacementType = (int)PlacementTypes.VIDEO, Title = "clip", DataFileGuid = Guid.NewGuid() };
                service.AddOrUpdatePromotion(db, image, new List<Promotion>(), Path.Combine(TestApp.DataFolder, "photo.jpg"));
                service.AddOrUpdatePromotion(db, video, new List<Promotion>(), Path.Combine(TestApp.DataFolder, "clip.mp4"));
                var stored = db.ChangeTracker.Entries<Promotion>().Select(e => e.Entity).ToDictionary(p => p.Id);
                var files = db.ChangeTracker.Entries<DataFile>().Select(e => e.Entity).ToDictionary(d => d.Id);

                // The image is kept under a GUID other than the one the DTO carried, decoded from
                // its bytes as PNG, and the test expects a size of 70 by 30. The video's bytes are
                // kept unchanged.
                Assert.NotEqual(image.DataFileGuid.ToString(), stored[900001].DataFileGuid);
                using (var png = new Bitmap(new MemoryStream(files[stored[900001].DataFileGuid].Data)))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, png.RawFormat);
                    Assert.Equal(new Size(70, 30), png.Size);
                }
                Assert.Equal(File.ReadAllBytes(Path.Combine(TestApp.DataFolder, "clip.mp4")), files[stored[900002].DataFileGuid].Data);
            }
        }

        [AvaloniaFact]
        public void Services_WithoutCredentials_RefusedOrDisabled_SendNoHeartbeat()
        {
            // Three services that must stay silent: one with no credentials, one whose password
            // the stub refuses with invalid_grant, and one with a heartbeat interval of 0. Over
            // three seconds, a working service at interval 1 would have sent about three
            // heartbeats.
            var services = new[]
            {
                new SecondScreenConfiguration { Name = "NoCredentials", MiddlewareUri = TestApp.StubUri, MiddlewareSendHeartbeat = 1 },
                new SecondScreenConfiguration { Name = "WrongPassword", MiddlewareUri = TestApp.StubUri, MiddlewareUsername = "tester", MiddlewarePassword = "guess", MiddlewareSendHeartbeat = 1 },
                new SecondScreenConfiguration { Name = "HeartbeatOff", MiddlewareUri = TestApp.StubUri, MiddlewareUsername = "tester", MiddlewarePassword = "secret", MiddlewareSendHeartbeat = 0 },
            }.Select(config => new MiddlewareService(config)).ToList();
            services.ForEach(s => s.Start());
            TestApp.Pause(3);
            // Stopping them keeps their loops from running on into later tests.
            services.ForEach(s => s.Stop());
            Assert.Empty(Heartbeats("NoCredentials"));
            Assert.Empty(Heartbeats("WrongPassword"));
            Assert.Empty(Heartbeats("HeartbeatOff"));
        }
    }
}
