/*
 * Carries a badge number with an integer vend limit; properties only.
 */
namespace SecondScreen.Services
{
    public class BadgeDTO
    {
        public string BadgeNum { get; set; }
        public int VendLimit { get; set; }
    }
}
