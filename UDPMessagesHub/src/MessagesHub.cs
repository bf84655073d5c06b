/*
 * Listens for UDP datagrams on the configured port and raises MessageUpdate with each non-empty
 * datagram decoded as UTF-8 text. Start creates the cancellation source and launches
 * ListenForMessages, which runs the receive loop on a background task; Stop only signals that
 * source. The cts field is shared state between these methods: when it is null, no listener is
 * running.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SecondScreen.Configuration;

namespace UDPMessagesHub
{
    public class MessagesHub : iMessagesHub
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private CancellationTokenSource cts;
        private TimeSpan interval;
        private SecondScreenConfiguration config;

        public event EventHandler<string> MessageUpdate;
        public int UDPPort { get; private set; }

        public MessagesHub(SecondScreenConfiguration ssConfig)
        {
            config = ssConfig;
            UDPPort = config.UDPPort;
        }

        public void Start()
        {
            // A second Start while cts is set, or a port of zero or less, only logs a warning.
            if( cts == null && UDPPort > 0)
            {
                cts = new CancellationTokenSource();
                // One second, so after each datagram the loop pauses up to one second before
                // receiving again.
                interval = new TimeSpan(0, 0, 1);
                ListenForMessages(interval);
            }
            else
            {
                logger.Warn("Unable to start UDP Messages client");
            }            
        }

        public void Stop()
        {
            cts?.Cancel();
        }

        public void ListenForMessages(TimeSpan interval)
        {            
            // The task is discarded, so Start returns at once and the loop runs in the background.
            _ = Task.Factory.StartNew(async () =>
            {                
                UdpClient udpClient;
                try
                {
                    udpClient = new UdpClient(UDPPort);
                }
                catch (Exception ex)
                {
                    // The port could not be had, for example when another program holds it; clearing
                    // cts lets a later Start try again.
                    logger.Error(ex, "Unable to listen for UDP messages on port " + UDPPort);
                    cts.Dispose();
                    cts = null;
                    return;
                }
                using (udpClient)
                {
                    // Cancellation is checked only between receives, after the current
                    // ReceiveAsync completes.
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            var message = await udpClient.ReceiveAsync();

                            if( message.Buffer != null && message.Buffer.Length > 0)
                            {
                                // Subscribers run on the background task's thread, not the caller
                                // of Start.
                                this.MessageUpdate?.Invoke(this, Encoding.UTF8.GetString(message.Buffer));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A cancelled receive is logged as informational, not as an error.
                            if( ex is TaskCanceledException)
                            {
                                logger.Info("UDP Messages Client was stopped");
                            }
                            else
                            {
                                logger.Error(ex, "An exception was thrown while attempting to listen for UDP messages");
                            }
                        }
                        // The wait returns early once Stop cancels the token, so the loop can end
                        // without waiting out the full interval.
                        cts.Token.WaitHandle.WaitOne(interval);
                    }    
                    // Nulling cts after the loop lets Start launch a new listener.
                    cts.Dispose();
                    cts = null;
                }
            }).ConfigureAwait(false);
        }
    }
}
