/*
 * Task-returning twin of IRepository: the same four operations by id, each taking an optional
 * cancellation token and reporting failure through its Result instead of by throwing.
 */
namespace Velreza.Repository;

using Velreza.Result;

/// <summary>Asynchronous access to entities by id; failures come back as results.</summary>
public interface IAsyncRepository<TEntity, TId>
    where TEntity : Domain.IEntity<TId>
{
    Task<Result<TEntity>> GetByIdAsync(TId id, CancellationToken cancellationToken = default);

    Task<Result> AddAsync(TEntity entity, CancellationToken cancellationToken = default);

    Task<Result> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);

    Task<Result> RemoveAsync(TEntity entity, CancellationToken cancellationToken = default);
}
