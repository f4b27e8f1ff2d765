/*
 * Provides synchronous and asynchronous lookup, insert, replace and delete of entities keyed by Id
 * against one MongoDB collection, returning Result values instead of throwing for storage
 * outcomes. Each operation builds an equality filter on Id. When a client session was supplied at
 * construction, it calls the session-taking driver overload so the work joins that session, and
 * otherwise it runs without one. A missing document becomes a NOT_FOUND SimpleError, while a
 * caught MongoException is handed to MongoDbRepositoryMongoExceptionRouter, so error mapping for
 * all eight operations is changed there. Null arguments still throw ArgumentNullException before
 * any database call.
 */
using MongoDB.Driver;
using Velreza.Result.Errors;

namespace Velreza.Repository.MongoDb;

using Velreza.Result;

public sealed class MongoDbRepository<TEntity, TId>
    : IRepository<TEntity, TId>, IAsyncRepository<TEntity, TId>
    where TEntity : Domain.IEntity<TId>
{
    /// <summary>
    /// One builder for the closed entity type, reused by every Id filter below.
    /// </summary>
    private static readonly FilterDefinitionBuilder<TEntity> Filter = Builders<TEntity>.Filter;

    private readonly IMongoCollection<TEntity> _collection;
    /// <summary>
    /// When null, every call uses the session-less driver overloads; when set, every read and write
    /// runs through it, so they share that session's context, such as a transaction started on it.
    /// </summary>
    private readonly IClientSessionHandle? _session;

    public MongoDbRepository(IMongoCollection<TEntity> collection, IClientSessionHandle? session = null)
    {
        _collection = collection;
        _session = session;
    }

    public Result<TEntity> GetById(TId id)
    {
        // Checked outside the try, so a null id throws instead of producing an error Result.
        ArgumentNullException.ThrowIfNull(id, nameof(id));

        try
        {
            var filter = Filter.Eq(x => x.Id, id);

            // FirstOrDefault yields null when nothing matches, which the next step turns into
            // NOT_FOUND; if several documents match, only the first is returned.
            var entity = _session is null
                ? _collection.Find(filter).FirstOrDefault()
                : _collection.Find(_session, filter).FirstOrDefault();

            return entity is null
                ? Result.Error<TEntity>(new SimpleError(
                    message: $"Entity with id '{id}' not found.",
                    code: "NOT_FOUND",
                    severity: ErrorSeverity.Error))
                : Result.Success<TEntity>(entity);
        }
        catch (MongoException ex)
        {
            // Only MongoException is caught, and any other exception type propagates to the
            // caller.
            return MongoDbRepositoryMongoExceptionRouter.MapAfterGetById<TEntity, TId>(ex, id);
        }
    }

    public Result Add(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        try
        {
            if (_session is null)
            {
                _collection.InsertOne(entity);
            }
            else
            {
                _collection.InsertOne(_session, entity);
            }

            // A duplicate Id surfaces as a MongoWriteException and reaches the router, which turns
            // write error code 11000 into a DUPLICATE error instead of success.
            return Result.Success();
        }
        catch (MongoException ex)
        {
            return MongoDbRepositoryMongoExceptionRouter.MapAfterAdd<TEntity, TId>(ex, entity);
        }
    }

    public Result Update(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        try
        {
            // Only the entity's Id locates the document; the whole stored document is then
            // replaced by the entity.
            var filter = Filter.Eq(x => x.Id, entity.Id);

            var replaceResult = _session is null
                ? _collection.ReplaceOne(filter, entity)
                : _collection.ReplaceOne(_session, filter, entity);

            // MatchedCount, not ModifiedCount, decides the outcome: replacing a document with
            // identical content matches 1 and modifies 0, which still counts as success. A missing
            // Id matches 0 and gives NOT_FOUND, and since no upsert option is passed it is never
            // inserted.
            return replaceResult.MatchedCount > 0
                ? Result.Success()
                : Result.Error(new SimpleError(
                    message: $"Entity with id '{entity.Id}' not found.",
                    code: "NOT_FOUND",
                    severity: ErrorSeverity.Error));
        }
        catch (MongoException ex)
        {
            return MongoDbRepositoryMongoExceptionRouter.MapAfterReplace<TEntity, TId>(ex, entity);
        }
    }

    public Result Remove(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        try
        {
            // Only the entity's Id is used to find the document, and its other fields are ignored.
            var filter = Filter.Eq(x => x.Id, entity.Id);

            var deleteResult = _session is null
                ? _collection.DeleteOne(filter)
                : _collection.DeleteOne(_session, filter);

            // DeletedCount of 0 means no document had this Id, for example because it was already
            // removed, and is reported as NOT_FOUND rather than success.
            return deleteResult.DeletedCount > 0
                ? Result.Success()
                : Result.Error(new SimpleError(
                    message: $"Entity with id '{entity.Id}' not found.",
                    code: "NOT_FOUND",
                    severity: ErrorSeverity.Error));
        }
        catch (MongoException ex)
        {
            return MongoDbRepositoryMongoExceptionRouter.MapAfterDelete<TEntity, TId>(ex, entity);
        }
    }

    public async Task<Result<TEntity>> GetByIdAsync(TId id, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(id, nameof(id));

        try
        {
            var filter = Filter.Eq(x => x.Id, id);

            // Same lookup as GetById. Cancellation through the token raises an
            // OperationCanceledException, which is not a MongoException and so propagates instead
            // of becoming an error Result.
            var entity = _session is null
                ? await _collection.Find(filter).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false)
                : await _collection.Find(_session, filter).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

            return entity is null
                ? Result.Error<TEntity>(new SimpleError(
                    message: $"Entity with id '{id}' not found.",
                    code: "NOT_FOUND",
                    severity: ErrorSeverity.Error))
                : Result.Success<TEntity>(entity);
        }
        catch (MongoException ex)
        {
            return MongoDbRepositoryMongoExceptionRouter.MapAfterGetById<TEntity, TId>(ex, id);
        }
    }

    public async Task<Result> AddAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        try
        {
            if (_session is null)
            {
                await _collection.InsertOneAsync(entity, options: null, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await _collection.InsertOneAsync(_session, entity, options: null, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }

            return Result.Success();
        }
        catch (MongoException ex)
        {
            return MongoDbRepositoryMongoExceptionRouter.MapAfterAdd<TEntity, TId>(ex, entity);
        }
    }

    public async Task<Result> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        try
        {
            var filter = Filter.Eq(x => x.Id, entity.Id);

            // The cast tells the compiler which ReplaceOneAsync overload the null options belongs
            // to, since a bare null fits more than one options parameter type.
            var replaceResult = _session is null
                ? await _collection.ReplaceOneAsync(filter, entity, options: (ReplaceOptions?)null, cancellationToken).ConfigureAwait(false)
                : await _collection.ReplaceOneAsync(
                    _session,
                    filter,
                    entity,
                    options: (ReplaceOptions?)null,
                    cancellationToken).ConfigureAwait(false);

            return replaceResult.MatchedCount > 0
                ? Result.Success()
                : Result.Error(new SimpleError(
                    message: $"Entity with id '{entity.Id}' not found.",
                    code: "NOT_FOUND",
                    severity: ErrorSeverity.Error));
        }
        catch (MongoException ex)
        {
            return MongoDbRepositoryMongoExceptionRouter.MapAfterReplace<TEntity, TId>(ex, entity);
        }
    }

    public async Task<Result> RemoveAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        try
        {
            var filter = Filter.Eq(x => x.Id, entity.Id);

            var deleteResult = _session is null
                ? await _collection.DeleteOneAsync(filter, cancellationToken).ConfigureAwait(false)
                : await _collection.DeleteOneAsync(_session, filter, options: null, cancellationToken).ConfigureAwait(false);

            return deleteResult.DeletedCount > 0
                ? Result.Success()
                : Result.Error(new SimpleError(
                    message: $"Entity with id '{entity.Id}' not found.",
                    code: "NOT_FOUND",
                    severity: ErrorSeverity.Error));
        }
        catch (MongoException ex)
        {
            return MongoDbRepositoryMongoExceptionRouter.MapAfterDelete<TEntity, TId>(ex, entity);
        }
    }
}
