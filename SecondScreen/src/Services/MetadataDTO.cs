namespace SecondScreen.Services
{
    /// <summary>
    /// What the device tells the middleware about itself.
    /// </summary>
    public class MetadataDTO
    {
        public string teamViewerId { get; set; }
        public string version { get; set; }
        public string macAddress { get; set; }
    }
}
