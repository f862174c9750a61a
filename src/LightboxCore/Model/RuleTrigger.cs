namespace LightboxCore.Model
{
    /// <summary>
    /// The stored form of rule triggers
    /// </summary>
    public static class RuleTrigger
    {
        /// <summary>
        /// Gets the string a rule stores for a trigger
        /// </summary>
        public static string GetString(RuleTriggerEnum trigger)
        {
            return trigger.ToString();
        }
    }
}
