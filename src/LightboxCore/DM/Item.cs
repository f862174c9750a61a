namespace LightboxCore.DM
{
    /// <summary>
    /// A Data Management item
    /// </summary>
    public class Item
    {
        public ResourceData Data { get; set; }
    }
}
