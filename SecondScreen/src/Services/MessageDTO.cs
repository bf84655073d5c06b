using System;

namespace SecondScreen.Services
{
    /// <summary>
    /// A queued message as it is posted to the middleware; MessageTime is UTC.
    /// </summary>
    public class MessageDTO
    {
        public string MessageType { get; set; }
        public DateTime MessageTime { get; set; }
        public string Receipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
