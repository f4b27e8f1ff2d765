namespace Velreza.Repository;

using Velreza.Result;

/// <summary>Makes the writes done through its repositories lasting, all at once.</summary>
public interface IUnitOfWork
{
    Task<Result> CommitAsync(CancellationToken cancellationToken = default);
}
