/*
 * Gives an entity a parameterless BeforeSaveAction hook for callers to invoke.
 */
namespace Alsano.CommonUtils.BaseEntities;

public interface IEntityWithBeforeSaveAction
{
    void BeforeSaveAction();
}
