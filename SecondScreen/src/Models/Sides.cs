namespace SecondScreen.Models
{
    /// <summary>
    /// Where a view is shown: one half of the screen, or all of it.
    /// </summary>
    public enum Sides
    {
        LEFT,
        RIGHT,
        FULL
    }
}
