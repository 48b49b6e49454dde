/*
 * Marks an entity that carries a settable IsDeleted flag.
 */
namespace Alsano.CommonUtils.BaseEntities;

public interface IEntitySoftDeleted
{
    bool IsDeleted { get; set; }
}
