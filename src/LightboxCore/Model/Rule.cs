using System;

namespace LightboxCore.Model
{
    /// <summary>
    /// A rule, and the trigger it runs on
    /// </summary>
    public class Rule
    {
        public Guid Id { get; set; }
        /// <summary>
        /// The trigger, as RuleTrigger.GetString gives it
        /// </summary>
        public string Trigger { get; set; }
    }
}
