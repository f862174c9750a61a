using System;
using System.Collections.Generic;

namespace LightboxCore.Model
{
    /// <summary>
    /// A set of rules, by rule id
    /// </summary>
    public class RulesSet
    {
        public int Id { get; set; } = -1;
        public List<Guid> Rules { get; set; } = new List<Guid>();

        public RulesSet()
        {
        }

        public RulesSet(RulesSet other)
        {
            Id = other.Id;
            Rules = new List<Guid>(other.Rules);
        }
    }
}
