namespace LightboxCore.DM
{
    /// <summary>
    /// A Data Management hub (account)
    /// </summary>
    public class Account
    {
        public ResourceData Data { get; set; }
    }
}
