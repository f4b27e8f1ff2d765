/*
 * Commits the transaction on a client session supplied by the caller and reports the outcome as a
 * Result. This class never starts a transaction, so repositories sharing the session must do their
 * work in one already started on it.
 */
using MongoDB.Driver;
using Velreza.Result.Errors;

namespace Velreza.Repository.MongoDb;

using Velreza.Result;

public sealed class MongoDbUnitOfWork : IUnitOfWork, IUnitOfWorkCapabilities
{
    /// <summary>
    /// One static profile, shared by every instance and returned from Capabilities.
    /// </summary>
    private static readonly UnitOfWorkProfile UnitOfWorkProfileValue = new(
        commitMode: UnitOfWorkCommitMode.ExplicitExternal,
        supportsArbitraryPastCommitState: true,
        supportsSessionOrTransactionScopedPrivateCache: true,
        supportsRepositoryBuilderMethods: false);

    private readonly IClientSessionHandle _session;

    public MongoDbUnitOfWork(IClientSessionHandle session)
    {
        _session = session;
    }

    public UnitOfWorkProfile Capabilities => UnitOfWorkProfileValue;

    public async Task<Result> CommitAsync(CancellationToken cancellationToken = default)
    {
        // Checked before the try, so an already-cancelled token throws OperationCanceledException
        // instead of returning an error Result.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            await _session.CommitTransactionAsync(cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (MongoException ex)
        {
            return Result.Error(new ExceptionError(ex));
        }
        catch (InvalidOperationException ex)
        {
            return Result.Error(new ExceptionError(ex));
        }
    }
}
