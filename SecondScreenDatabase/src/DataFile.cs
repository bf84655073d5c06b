namespace SecondScreen.Database
{
    /// <summary>
    /// The bytes of one promotion's file, stored under the file's GUID as text.
    /// </summary>
    public class DataFile
    {
        public string Id { get; set; }
        public byte[] Data { get; set; }
    }
}
