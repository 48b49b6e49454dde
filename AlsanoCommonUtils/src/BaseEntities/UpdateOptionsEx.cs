/*
 * Options for an update call: the acting user's audit info, plus skip and upsert flags.
 */
namespace Alsano.CommonUtils.BaseEntities
{
	public class UpdateOptionsEx
	{
		public AuditUserInfo AuditInfo { get; set; }
		public bool SkipHandleEntitiesBeforeUpdate { get; set; }
		public bool IsUpsert { get; set; }
	}
}
