using System;

namespace SecondScreen.Database
{
    /// <summary>
    /// A message queued for the middleware; a null ProcessedDate means it has not been sent yet.
    /// </summary>
    public class Message
    {
        public int Id { get; set; }
        public string MessageType { get; set; }
        public DateTime MessageTime { get; set; }
        public string Receipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime? ProcessedDate { get; set; }
    }
}
