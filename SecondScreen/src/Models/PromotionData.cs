using SecondScreen.Database;

namespace SecondScreen.Models
{
    /// <summary>
    /// A promotion ready to show: its type, its data file's GUID and the file's bytes.
    /// </summary>
    public class PromotionData
    {
        public PlacementTypes PromotionType { get; set; }
        public string ID { get; set; }
        public byte[] Data { get; set; }
    }
}
