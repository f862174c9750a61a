using System.Collections.Generic;
using LightboxCore.Model;

namespace LightboxCore.Repository
{
    /// <summary>
    /// The associations of a project; each finder returns null when nothing matches
    /// </summary>
    public interface IAssociationsRepository : IRepository<Association>
    {
        IEnumerable<Association> FindByLocalId(string localId);
        IEnumerable<Association> FindByExternalId(int nReferenceId, string strExternalId);
        IEnumerable<Association> FindByRulesSetId(int nRulesSetId);
        IEnumerable<Association> FindByExternalReferenceId(int nReferenceId);
    }
}
