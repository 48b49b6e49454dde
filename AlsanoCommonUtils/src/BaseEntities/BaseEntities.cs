/*
 * Declares the id interfaces for entities: one that generates a class-typed id and a settable Id,
 * with int and plain marker variants.
 */
namespace Alsano.CommonUtils.BaseEntities
{
    public interface IEntityWithGenerateId<ID> where ID : class
    {
        ID GenerateId();
    }
    
    public interface IEntityWithId<ID>
    {
        ID Id { get; set; }
    }

    public interface IEntityRefId<ID> : IEntityWithId<ID>
    {
    }

    public interface IEntityIntId : IEntityWithId<int>
    {
    }
}
