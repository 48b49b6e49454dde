/*
 * Record describing one audited change: the database, collection, entity, field and record it
 * touched, the action, the acting user, and the before, after and diff payloads as strings, with a
 * multi-line text form.
 */
using System;

namespace Alsano.CommonUtils.BaseEntities
{
	public record AuditLogInfo : IEntityRefId<string>, IEntityWithId<string>
	{
		public string Id { get; set; }
		public string DataBaseName { get; set; }
		public string CollectionName { get; set; }
		public string EntityName { get; set; }
		public string FieldName { get; set; }
		public string Caller { get; set; }
		public string Comment { get; set; }
		public string RecordId { get; set; }
		public AuditDbAction Action { get; set; }
		public AuditUserInfo AuditUserInfo { get; set; }
		public string DataBefore { get; set; }
		public string DataAfter { get; set; }
		public string DataDiff { get; set; }
		public override string ToString()
		{
			// The ?. on AuditUserInfo makes a missing user print empty values instead of throwing.
			// Id, Caller and Comment are left out of the text.
			return $"DataBaseName: {DataBaseName};\nCollectionName: {CollectionName};\nEntityName: {EntityName};\nFieldName: {FieldName};\n" +
				$"RecordId: {RecordId};\nAction: {Action};\nUserId: {AuditUserInfo?.UserId};\nUsername: {AuditUserInfo?.Username};\n" +
				$"BOUser: {AuditUserInfo?.BOUser};\nDataBefore: {DataBefore};\nDataAfter: {DataAfter};\nDataDiff: {DataDiff};\n";
		}
	}
}
