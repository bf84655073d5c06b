/*
 * Contract for a hub that raises text messages received over UDP.
 */
using System;

namespace UDPMessagesHub
{
    public interface iMessagesHub
    {
        event EventHandler<string> MessageUpdate;
        int UDPPort { get; }
        void Start();
        void Stop();
        void ListenForMessages(TimeSpan interval);
    }
}
