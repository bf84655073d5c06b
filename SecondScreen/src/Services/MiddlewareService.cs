using NLog;
using Avalonia.Threading;
using Newtonsoft.Json;
using SecondScreen.Configuration;
using SecondScreen.Database;
using SecondScreen.Services.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static SecondScreen.Services.ShellService;

namespace SecondScreen.Services
{
    /// <summary>
    /// Service Class responsible for interfacing with the Middleware API
    /// </summary>
    public class MiddlewareService : iMiddlewareService
    {
        #region Members & Constructor

        //NLog logging
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        //Controlled Task Variables
        CancellationTokenSource cts;
        /// <summary>
        /// Every worker is started on this scheduler with the LongRunning option, so each loop gets
        /// its own thread rather than holding a pool thread while it waits between intervals.
        /// </summary>
        TaskScheduler scheduler;

        //Background Task Variables
        Task heartbeatsWorker;
        Task alertsWorker;
        /// <summary>
        /// These fields are passed to StartMiddlewareWorker by value, so the tasks it starts are
        /// never stored back here; Stop reaches the loops only through cts.
        /// </summary>
        Task updatePromotionsWorker;

        //Constants
        const string SERVICE_NAME = "Middleware Service";
        const string NOT_AVAILABLE = "NOT AVAILABLE";

        //Class variables
        private string name;
        /// <summary>
        /// Starts empty so that the first heartbeat loop never matches the computed hash and always
        /// sends metadata once after startup.
        /// </summary>
        private string metadataHash;
        private string teamViewerId;
        private string uri;
        private string username;
        private string password;
        private MiddlewareClient client;
        private SecondScreenConfiguration config;

        /// <summary>
        /// Public event handler for processing updated Promotions
        /// </summary>
        public event EventHandler PromotionUpdate;

        /// <summary>
        /// Raised by nothing shown in this class; the HardReboot command runs the reboot shell
        /// command directly instead.
        /// </summary>
        public event EventHandler Reboot;

        /// <summary>
        /// Public event handler for restarting background services
        /// </summary>
        public event EventHandler RestartServices;

        /// <summary>
        /// Public read-only Property for last time Promotions were received from the server
        /// </summary>
        public DateTime LastPromotionUpdate { get; private set; }

        /// <summary>
        /// Public read-only boolean Property for if service is online
        /// </summary>
        public bool Online { get; private set; }

        /// <summary>
        /// Main constructor for Middleware Service
        /// </summary>
        /// <param name="secondScreenConfiguration">Configuration holding the middleware settings</param>
        public MiddlewareService(SecondScreenConfiguration secondScreenConfiguration)
        {
            
            //Assign Parameters
            this.config = secondScreenConfiguration;            
            // The same name identifies the device in every client call, and Start also logs it in
            // the username and serial number slots.
            this.name = config.Name;
            this.uri = config.MiddlewareUri;
            this.username = config.MiddlewareUsername;
            this.password = config.MiddlewarePassword;

            //Set Metadata hash to empty
            this.metadataHash = string.Empty;

            //Determine TeamViewer ID
            this.teamViewerId = EnvironmentService.GetTeamViewerId();                        
            
            //Determine if we should enable Middleware Service            
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                // With no credentials there is no client, and Start launches no workers, so
                // nothing here calls the null client.
                Online = false;
                client = null;
            }
            else
            {
                Online = true;
                client = new MiddlewareClient(this.uri, this.username, this.password);
            }

            //Set last promotion update to minimum time
            LastPromotionUpdate = DateTime.MinValue.ToUniversalTime();

            //Assign default task scheduler
            scheduler = TaskScheduler.Default;
            
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Start specified middleware background service.
        /// </summary>
        public void Start()
        {
            //Log that the service starting
            logger.Info(String.Format("{0} - Equipment Name :{1} Uri :{2} Userame:{3} Password Specified: {4} SerialNumber :{5} TVID: {6}", SERVICE_NAME, name, uri, name, (!string.IsNullOrEmpty(password)), name, teamViewerId));

            //Assign new cancellation token source to task in case we've restarted
            cts = new CancellationTokenSource();

            // When Online is false, Start creates a new token source but starts nothing.
            if (Online)
            {
                //Start Heartbeat
                StartMiddlewareWorker("Heartbeat", heartbeatsWorker, config.MiddlewareSendHeartbeat, RunHeartbeat);

                //Start PostMessages
                StartMiddlewareWorker("Post Messages", alertsWorker, config.MiddlewareSendMessages, RunPostMessages);

                //Start Update Promotions
                StartMiddlewareWorker("Update Promotions", updatePromotionsWorker, config.MiddlewareUpdatePromotions, RunUpdatePromotions);                
            }
        }


        /// <summary>
        /// Starts a new background task based on passed parameters
        /// </summary>
        /// <param name="name"></param>
        /// <param name="task"></param>
        /// <param name="interval"></param>
        /// <param name="action"></param>
        public void StartMiddlewareWorker(string name, Task task, int interval, Action<TimeSpan> action)
        {
            // An interval of zero disables the worker. Only zero is checked, so a negative value
            // reaches the TimeSpan constructor and then WaitOne, which accepts no negative span
            // other than -1 millisecond.
            if (interval != 0)
            {
                logger.Info(String.Format("{0} - Starting {1} Interval ({2} Seconds) from Configuration file", SERVICE_NAME, name, interval));

                // The interval is in seconds, so 30 becomes a 30 second span. The token only stops
                // the task before it begins; once running, the loop checks cts itself.
                task = Task.Factory.StartNew(
                    () => { action(new TimeSpan(0, 0, interval)); },
                    cts.Token,
                    TaskCreationOptions.LongRunning,
                    scheduler);
            }
            else
                logger.Warn("Middleware Service - Disabling " + name + " - Interval set to 0");
        }

        /// <summary>
        /// Stops specified background middleware service
        /// </summary>
        public void Stop()
        {
            logger.Info("Middleware Service - Stopping Service");
            // This signals all three loops, which exit after their current pass or wake early from
            // WaitOne. Calling Stop before Start fails because cts is still null.
            cts.Cancel();
        }

        /// <summary>
        /// Runs Middleware Heartbeat Operations
        /// </summary>
        /// <param name="interval">Interval between Heartbeat posts</param>
        public void RunHeartbeat(TimeSpan interval)
        {          

            // The token of the Start that began this loop, so a later Start does not keep it running.
            CancellationToken token = cts.Token;
            while (!token.IsCancellationRequested)
            {
                //Send Heartbeat to Middleware Service
                string payload;
                if (!client.Heartbeat(name, out payload))
                    logger.Error("Middleware Service - PostHeartbeat - Error encountered Sending Heartbeat to Middleware Server");
                else
                {
                    //Check and respond to Server side command
                    if (!string.IsNullOrEmpty(payload))
                    {             
                        logger.Info("Heartbeat contained payload: " + payload);
                        try
                        {
                            // The payload must be a flat JSON object with string values, for
                            // example {"Command":"DataSync"}. Bad JSON is logged in the catch
                            // below, and the heartbeat loop carries on.
                            var cmd = JsonConvert.DeserializeObject<Dictionary<string, string>>(payload);
                            if (cmd.ContainsKey("Command"))
                            {
                                switch (cmd["Command"])
                                {
                                    case "HardReboot":
                                        Bash("reboot");
                                        break;
                                    case "DataSync":
                                        // If we receive this command, force update of Metadata record                    
                                        UpdatePromotions();
                                        // Clearing the hash makes the RunUpdateMetadata call later
                                        // in this same pass resend metadata, even when nothing has
                                        // changed.
                                        metadataHash = string.Empty;
                                        break;

                                    case "SoftReboot":
                                        // Handlers run on this heartbeat thread, not on the UI
                                        // thread.
                                        RestartServices?.Invoke(this, EventArgs.Empty);
                                        break;

                                    default:
                                        logger.Error("Unknown command " + cmd["Command"] + " received");
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "An unhandled exception occurred while attempting to process Heartbeat Command");
                        }
                    }

                    logger.Info("Middleware Service - PostHeartbeat - Successfully sent Heartbeat to Middleware");
                }

                //Run metadata update (no interval because it only updates if data changes)
                RunUpdateMetadata();

                //Pauses the thread for the passed-in interval
                token.WaitHandle.WaitOne(interval);
            }
        }


        /// <summary>
        /// Runs Metadata update
        /// </summary>
        public void RunUpdateMetadata()
        {
            //Initialize MetadataDTO to send client
            MetadataDTO metadataDTO = new MetadataDTO
            {
                teamViewerId = this.teamViewerId,
                version = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                macAddress = GetMacAddress(),
            };

            //Determine metadata hash
            string md5 = EncryptionTools.GetMd5Hash(JsonConvert.SerializeObject(metadataDTO));

            //Send metadata if the hashes don't match
            if (!metadataHash.Equals(md5))
            {
                //Send Metadata to Middleware Service
                if (!client.MetadataUpdate(name, metadataDTO))
                    logger.Error("Middleware Service - PostMetadata - Error encountered Sending metadata to Middleware");
                else
                {                    
                    logger.Info("Middleware Service - PostMetadata - Successfully sent metadata to Middleware");
                    // The hash is stored only once the server has the metadata, so a failed send is
                    // tried again after the next heartbeat.
                    metadataHash = md5;
                }
            }
        }

        /// <summary>
        /// Gets the Mac address for the secondscreen
        /// </summary>
        /// <returns></returns>
        public string GetMacAddress()
        {
            string macAddress = NOT_AVAILABLE;

            try
            {
                // Only the first Ethernet interface is used; wireless-only devices report NOT
                // AVAILABLE.
                NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet).FirstOrDefault();
                if (networkInterface != null)
                {
                    var physical = networkInterface.GetPhysicalAddress();

                    if (physical != null)
                        macAddress = physical.ToString();
                    else
                        logger.Error("Ethernet Network Interface lacks physical address");
                }
                else
                    logger.Error("No Ethernet Network Interfaces found");
            }
            catch (Exception ex)
            {
                //log the exception
                logger.Error(ex, "GetMacAddress - An unhandled exception has occurred while determining MAC");
            }

            return macAddress;
        }



        /// <summary>
        /// Runs Middleware Promotion Update Operations
        /// </summary>
        /// <param name="interval">Interval between Promotion pulls</param>
        public void RunUpdatePromotions(TimeSpan interval)
        {
            // PromotionUpdate is raised after every pass, even when the fetch failed and nothing
            // in the database changed.
            CancellationToken token = cts.Token;
            while (!token.IsCancellationRequested)
            {
                //Updates the device's promotions
                UpdatePromotions();

                //Fire PromotionUpdate Event
                PromotionUpdate?.Invoke(this, EventArgs.Empty);

                //Pauses the thread for the passed-in interval
                token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Updates the promotions list with what comes from the server. The promotions worker and
        /// a DataSync command on the heartbeat thread take turns here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdatePromotions()
        {
            try
            {
                //Get Promotions from the Middleware service
                List<PromotionDTO> promotions = client.GetPromotions(name);

                // An empty list counts as a failure, so the server can never clear every
                // promotion; the local set is kept as it is.
                if (promotions != null && promotions.Any())
                {
                    //Update Promotions                        
                    using (var db = new EFDBContext())
                    {                            
                        List<Promotion> localPromos = db.Promotions.Select(p => p).ToList();
                        // This is a left anti-join: it keeps the local promotions that have no
                        // matching Id in the server list.
                        List<Promotion> deletePromos = localPromos
                            .GroupJoin(promotions, p => p.Id, ip => ip.Id, (p, gj) => new { p = p, gj = gj })
                            .SelectMany(d => d.gj.DefaultIfEmpty(), (d, ip) => new { d, ip })
                            .Where(d => d.ip == null)
                            .Select(d => d.d.p)
                            .ToList();

                        //Remove all promotions that no longer are available in the update
                        if (deletePromos.Any())
                        {                                
                            logger.Info($"Removing {deletePromos.Count()} Promotions");
                            deletePromos.ForEach(x =>
                            {
                                // Removing them from localPromos first keeps AddOrUpdatePromotion
                                // from finding and editing an entity that is already marked for
                                // deletion.
                                localPromos.Remove(x);
                            });
                            db.Promotions.RemoveRange(deletePromos);
                        }                                                        

                        foreach (PromotionDTO importPromo in promotions)
                            AddOrUpdatePromotion(db, importPromo, localPromos);

                        // All deletes, adds and edits are saved in one call, before any file
                        // downloads begin.
                        db.SaveChanges();

                        logger.Info($"MiddlewareService UpdatePromotions - Saved {promotions.Count()} Promotions to the Database");                                        
                        LastPromotionUpdate = DateTime.UtcNow;

                        //Down load datafiles
                        if (promotions.Any())
                        {                                
                            // This also fetches files that AddOrUpdatePromotion already
                            // downloaded; GetDataFiles skips any GUID already stored.
                            GetDataFiles(promotions.Select(x=>x.DataFileGuid.ToString()).ToList());
                        }
                    }
                }
                else
                    logger.Error("MiddlewareService UpdatePromotions - Null Promotions List Received");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService UpdatePromotions - An unhandled Exception has occurred");
            }
        }

        /// <summary>
        /// Changes are only tracked here; the caller must call SaveChanges. With a fileName, the
        /// file is read from disk and stored under a new random GUID in place of the server's GUID.
        /// </summary>
        public void AddOrUpdatePromotion(EFDBContext db, PromotionDTO importPromo, List<Promotion> localPromos, string fileName = null)
        {
            //Check for changes in promo attributes (other than datafileGuid)
            bool newPromo = false;
            Promotion promo = localPromos.Where(p => p.Id == importPromo.Id).FirstOrDefault();

            //Promo not found? Make new one
            if (promo == null)
            {
                promo = new Promotion() { Id = importPromo.Id };
                newPromo = true;
            }

            // Each field is assigned only when it differs, so Entity Framework marks only the
            // changed columns as modified.
            if ((int)promo.PlacementType != importPromo.PlacementType)
                promo.PlacementType = (PlacementTypes)importPromo.PlacementType;

            if (promo.Title != importPromo.Title)
                promo.Title = importPromo.Title;

            if (promo.Description != importPromo.Description)
                promo.Description = importPromo.Description;

            if (promo.StartDate != importPromo.StartDate)
                promo.StartDate = importPromo.StartDate;

            if (promo.EndDate != importPromo.EndDate)
                promo.EndDate = importPromo.EndDate;

            if (promo.ScreenSaver != importPromo.ScreenSaver)
                promo.ScreenSaver = importPromo.ScreenSaver;

            if (promo.HomeScreen != importPromo.HomeScreen)
                promo.HomeScreen = importPromo.HomeScreen;

            if (promo.FullScreen != importPromo.FullScreen)
                promo.FullScreen = importPromo.FullScreen;

            if (promo.ShowTitle != importPromo.ShowTitle)
                promo.ShowTitle = importPromo.ShowTitle;

            // Data file changed in some way? Create new file for it.
            if (promo.DataFileGuid != importPromo.DataFileGuid.ToString())
            {
                // Delete old DataFile entry
                var df = db.DataFiles.Where(x => x.Id == promo.DataFileGuid).FirstOrDefault();
                // The DataFile is removed in the context, but that removal is saved only when the
                // caller's SaveChanges runs.
                if (df != null)
                    db.DataFiles.Remove(df);

                //Add imported DataFile to dataBase
                if (string.IsNullOrEmpty(fileName))
                {
                    // GetDataFile uses its own context, so the download is saved at once,
                    // separately from this one.
                    promo.DataFileGuid = importPromo.DataFileGuid.ToString();
                    GetDataFile(promo.DataFileGuid);
                    // A new promotion is added to the context only inside this branch. A new one
                    // whose file GUID already matches would never be added.
                    if (newPromo)
                    {
                        db.Promotions.Add(promo);
                    }
                }
                else
                {
                    DataFile dataFile;
                    // HTML apps, video and audio are stored as raw bytes; any other type is
                    // decoded as an image and stored as PNG.
                    switch (importPromo.PlacementType)
                    {
                        case (int)PlacementTypes.HTML_APP:
                        case (int)PlacementTypes.VIDEO:
                        case (int)PlacementTypes.Audio:
                            //Filepath or url passed in
                            dataFile = new DataFile() { Id = Guid.NewGuid().ToString(), Data = File.ReadAllBytes(fileName) };
                            break;
                        default:
                            //Image file maybe, convert to PNG
                            using (Image image = System.Drawing.Image.FromFile(fileName))
                            {
                                using (MemoryStream memStream = new MemoryStream())
                                {
                                    image.Save(memStream, ImageFormat.Png);
                                    dataFile = new DataFile() { Id = Guid.NewGuid().ToString(), Data = memStream.ToArray(), };
                                }
                            }
                            break;
                    }

                    if (newPromo)
                    {
                        db.Promotions.Add(promo);
                    }

                    promo.DataFileGuid = dataFile.Id;
                    db.DataFiles.Add(dataFile);
                }
            }

            // Process DateTimes last to avoid timezone issues - all local DateTimes are UTC!
            if (promo.LastUpdatedUtc != importPromo.LastUpdated)
                promo.LastUpdatedUtc = importPromo.LastUpdated;

        }

        /// <summary>
        /// Posts unsent messages to the server
        /// </summary>
        public void PostMessages()
        {
            try
            {
                using (var db = new EFDBContext())
                {
                    // Get any messages that we have yet to send, 10 at a time
                    List<Message> messages = db.Messages.Where(s =>  s.ProcessedDate == null).ToList();

                    //Batch create Message Collections
                    List<Message> messageBatch = new List<Message>();

                    // Batches hold 10 messages each, so 25 pending messages go in 3 posts: n = 0,
                    // 1 and 2 send 10, 10 and 5.
                    for (int n = 0; n * 10 < messages.Count; n++)
                    {
                        //Take each batch from earliest to newest
                        messageBatch = messages.Skip(n * 10).Take(10).ToList();

                        // A failed batch is logged and skipped, and later batches are still sent.
                        // Unsent messages are picked up on the next pass because their
                        // ProcessedDate is still null.
                        if (messageBatch.Any())
                        {
                            logger.Info($"Posting {messageBatch.Count} messages to the Middleware");                            

                            //Create alert list to assign to POST DTO
                            List<MessageDTO> alerts = new List<MessageDTO>();
                            messageBatch.ForEach(x => alerts.Add(new MessageDTO

                            {
                                MessageType = x.MessageType,
                                MessageTime = x.MessageTime.ToUniversalTime(),
                                Receipient = x.Receipient,
                                Subject = x.Subject,
                                Body = x.Body
                            }));

                            //Attempt to Post Alert Messages
                            if (client.PostMessages(name, alerts))
                            {
                                //Pass, mark all alerts sent to the middleware
                                messageBatch.ForEach(x =>
                                {
                                    // Only a batch the server accepted is stamped. SaveChanges
                                    // right after each success means a later failure cannot cause
                                    // that batch to be resent.
                                    x.ProcessedDate = DateTime.UtcNow;
                                });

                                //Save changes to database
                                db.SaveChanges();

                                logger.Info($"{SERVICE_NAME} - PostMessages - Successfully Sent {messageBatch.Count} message records up to Middleware");
                            }
                            else
                                //Fail
                                logger.Error($"{SERVICE_NAME} - PostMessages - Error encountered Sending {messageBatch.Count} message records up to Middleware");

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Middleware Service - An unhandled exception has occured while posting Cash Collections");
            }
        }

        
        /// <summary>
        /// Runs Middleware Post Messages Operations
        /// </summary>
        /// <param name="interval">Interval between Message posts</param>
        public void RunPostMessages(TimeSpan interval)
        {

            CancellationToken token = cts.Token;
            while (!token.IsCancellationRequested)
            {

                //Posts the device's unsent messages
                PostMessages();

                //Pauses the thread for the passed-in interval
                token.WaitHandle.WaitOne(interval);
            }
        }
        #endregion

        #region GetDatafile Functions

        /// <summary>
        /// Gets a list of data files if they don't exist
        /// </summary>
        /// <param name="dataFileGuids"></param>
        public void GetDataFiles(List<string> dataFileGuids)
        {
            // This is a left anti-join against the stored files, so only GUIDs with no DataFile
            // row are downloaded.
            if (dataFileGuids == null || dataFileGuids.Count() == 0) return;
            using (var db = new EFDBContext())
            {                
                foreach (string guid in dataFileGuids
                    .GroupJoin(db.DataFiles, g => g, d => d.Id, (g, gj) => new { g = g, gj = gj })
                    .SelectMany(d => d.gj.DefaultIfEmpty(), (d, df) => new { d, df })
                    .Where(d => d.df == null)
                    .Select(d => d.d.g)
                    .ToList())
                {
                    DataFileDTO dataFileDTO = client.GetFile(name, guid);
                    if (dataFileDTO != null)
                    {
                        logger.Info("MiddlewareService GetDataFiles - Downloaded " + dataFileDTO.DataFileGuid.ToString() + " (" + dataFileDTO.Data.Length.ToString() + " bytes)");
                        db.DataFiles.Add(new DataFile { Id = dataFileDTO.DataFileGuid.ToString(), Data = dataFileDTO.Data });
                        // Saving after each file keeps finished downloads even if a later GetFile
                        // call throws.
                        db.SaveChanges();
                    }
                }
            }                                        
        }

        /// <summary>
        /// Gets a single data file if it does not exist
        /// </summary>
        /// <param name="dataFileGuid"></param>
        public void GetDataFile(string dataFileGuid)
        {
            if (dataFileGuid == null) return;
            using (var db = new EFDBContext())
            {
                // The existence check and the insert run in separate steps, so two threads asking
                // for the same GUID at once could both download it.
                if (db.DataFiles.Where(x=>x.Id == dataFileGuid).FirstOrDefault() == null)
                {
                    DataFileDTO dto = client.GetFile(name, dataFileGuid);
                    if (dto != null)
                    {
                        logger.Info($"MiddlewareService GetDataFiles - Downloaded {dto.DataFileGuid} ({dto.Data.Length} bytes)");
                        db.DataFiles.Add(new DataFile { Id = dto.DataFileGuid.ToString(), Data = dto.Data });
                        db.SaveChanges();
                    }
                }
            }
        }
        #endregion

    }
}
