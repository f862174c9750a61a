/*
 * Bundles one in-memory repository per entity kind; each starts empty when the object is created,
 * so one project's data lives together.
 */
namespace LightboxCoreImpl.MemoryRepositoryImpl
{
	internal class DataSets
	{
		public AssociationsRepo AssocRepo = new AssociationsRepo();
		public RulesSetsRepo RulesRepo = new RulesSetsRepo();
		public ReferencesRepo RefRepo = new ReferencesRepo();
		public ChangesRepo ChgRepo = new ChangesRepo();
		public ElementsGroupsRepo ElemGroupRepo = new ElementsGroupsRepo();
	}
}
