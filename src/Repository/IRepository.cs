namespace Velreza.Repository;

using Velreza.Result;

/// <summary>Synchronous access to entities by id; failures come back as results.</summary>
public interface IRepository<TEntity, TId>
    where TEntity : Domain.IEntity<TId>
{
    Result<TEntity> GetById(TId id);

    Result Add(TEntity entity);

    Result Update(TEntity entity);

    Result Remove(TEntity entity);
}
