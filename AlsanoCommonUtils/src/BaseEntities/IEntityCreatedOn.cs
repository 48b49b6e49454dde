/*
 * Marks an entity that exposes a settable CreatedOn timestamp.
 */
namespace Alsano.CommonUtils.BaseEntities;

public interface IEntityCreatedOn
{
    DateTime CreatedOn {get;set; }
}
