namespace SecondScreen.Models
{
    /// <summary>
    /// Sent through the messenger when the ads move on or need the promotions again.
    /// </summary>
    public class PromotionsMessage
    {
        public MessageType Type { get; set; }
    }

    public enum MessageType
    {
        NEW_PROMOTION,
        END_OF_PROMOTIONS,
        END_OF_CURRENT_PROMOTION,
        GET_PROMOTIONS
    }
}
