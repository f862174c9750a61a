/*
 * Holds each project's repositories in memory, keyed by project id, and creates an empty DataSets
 * the first time a project is requested. GetRepository returns the repository matching the model
 * type T. CloseProject discards the project's data, so a later request for that project starts
 * empty.
 */
using System.Collections.Generic;

using LightboxCore.Services;
using LightboxCore.Repository;

namespace LightboxCoreImpl.MemoryRepositoryImpl
{
	internal class MemoryLBDataEngine : ILightboxDataEngine
	{
		Dictionary<string, DataSets> DataByProjectId = new Dictionary<string, DataSets>();

		public IRepository<T> GetRepository<T>(string strLightboxProjectId)
		{
			DataSets ds = null;
			DataByProjectId.TryGetValue(strLightboxProjectId, out ds);
			if (ds == null)
			{
				DataByProjectId[strLightboxProjectId] = new DataSets();
				ds = DataByProjectId[strLightboxProjectId];
			}

			IRepository<T> rep = null;
			// Any type other than the five listed gives null; the as cast also gives null if the
			// repository does not implement IRepository<T>.
			if (typeof(T) == typeof(LightboxCore.Model.Association))
			{
				rep = ds.AssocRepo as IRepository<T>;
			}
			else if (typeof(T) == typeof(LightboxCore.Model.RulesSet))
			{
				rep = ds.RulesRepo as IRepository<T>;
			}
			else if (typeof(T) == typeof(LightboxCore.Model.Reference))
			{
				rep = ds.RefRepo as IRepository<T>;
			}
			else if (typeof(T) == typeof(LightboxCore.Model.ChangeInfo))
			{
				rep = ds.ChgRepo as IRepository<T>;
			}
			else if (typeof(T) == typeof(LightboxCore.Model.ElementsGroup))
			{
				rep = ds.ElemGroupRepo as IRepository<T>;
			}

			return rep;
		}

		public void CloseProject(string strLightboxProjectId)
		{
			DataByProjectId.Remove(strLightboxProjectId);
		}
	}
}
