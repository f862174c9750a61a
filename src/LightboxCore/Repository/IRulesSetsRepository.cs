using System;
using System.Collections.Generic;
using LightboxCore.Model;

namespace LightboxCore.Repository
{
    /// <summary>
    /// The rules sets of a project
    /// </summary>
    public interface IRulesSetsRepository : IRepository<RulesSet>, IRepositoryFindSingleById<int, RulesSet>
    {
        /// <summary>
        /// Gets the id of the rules set holding these rules, or -1
        /// </summary>
        int FindRulesSetId(IEnumerable<Guid> rulesCollection);
    }
}
