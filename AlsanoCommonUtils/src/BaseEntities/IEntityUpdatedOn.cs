/*
 * Marks an entity that exposes a settable UpdatedOn timestamp.
 */
namespace Alsano.CommonUtils.BaseEntities;

public interface IEntityUpdatedOn
{
    DateTime UpdatedOn { get; set; }
}
