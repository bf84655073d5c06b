using System;

namespace SecondScreen.Services
{
    /// <summary>
    /// A promotion as the middleware sends it; PlacementType is the number of a PlacementTypes value.
    /// </summary>
    public class PromotionDTO
    {
        public int Id { get; set; }
        public int PlacementType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public Guid DataFileGuid { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
