/*
 * Defines a promotion record with placement, an optional date window, display flags, a view count
 * and an attached data file, plus an enum of placement types numbered from 1.
 */
using System;

namespace SecondScreen.Database
{
    public class Promotion
    {
        public int Id { get; set; }
        public PlacementTypes PlacementType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Both dates are nullable, so either may be unset, and nothing here checks that StartDate
        /// precedes EndDate.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public int NumberOfViews { get; set; }
        public string DataFileGuid { get; set; }
        public DataFile DataFile { get; set; }
        public int? ProductId { get; set; }
        public string MD5Hash { get; set; }
    }

    /// <summary>
    /// Members start at 1, so a default PlacementTypes value of 0 matches no named member.
    /// </summary>
    public enum PlacementTypes
    {
        MenuBarImage = 1,

        CarouselImage = 2,

        MarqueeImage = 3,

        CarouselVideo = 4,

        Screensaver = 5,

        MarqueeImageSmall = 6,

        SplitScreenVideoSmall = 7,

        SplitScreenVideoLarge = 8,

        IMAGE = 9,

        ADVERTISEMENT = 10,

        VIDEO = 11,

        HTML_APP = 12,

        Audio = 13
    }
}
