namespace SecondScreen.Database
{
    /// <summary>
    /// One stored setting: Name is a property of SecondScreenConfiguration, Value its text.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
