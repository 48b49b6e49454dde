/*
 * Marks an entity that carries a settable AuditUserInfo value.
 */
namespace Alsano.CommonUtils.BaseEntities;

public interface IEntityAudit
{
    AuditUserInfo AuditUserInfo {get;set; }
}
