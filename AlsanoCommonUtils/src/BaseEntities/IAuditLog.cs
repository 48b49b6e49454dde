/*
 * Contract for saving audit records, either one at a time or as a list.
 */
namespace Alsano.CommonUtils.BaseEntities;

public interface IAuditLog
{
    public void SaveAuditRecord(AuditLogInfo auditInfo);

    public void SaveAuditBulkRecords(List<AuditLogInfo> auditInfo);

}
