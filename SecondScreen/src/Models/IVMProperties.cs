namespace SecondScreen.Models
{
    /// <summary>
    /// A view model that knows which side of the screen it is shown on.
    /// </summary>
    public interface IVMProperties
    {
        Sides DisplaySide { get; }
    }
}
