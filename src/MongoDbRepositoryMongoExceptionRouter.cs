using MongoDB.Driver;
using Velreza.Result.Errors;

namespace Velreza.Repository.MongoDb;

using Velreza.Result;

/// <summary>
/// Single routing point for all out-of-the-box repository operations when a <see cref="MongoException"/> is caught:
/// same behavior for sync and async, all exception types. Customize by editing this type only.
/// I/O failures and transport errors map to <see cref="ExceptionError"/>; duplicate key constraints map to a
/// <c>DUPLICATE</c> <see cref="SimpleError"/> on <see cref="IAsyncRepository{TEntity, TId}.AddAsync"/> when Mongo reports a write error.
/// Other Mongo errors still use <see cref="ExceptionError"/>.
/// </summary>
internal static class MongoDbRepositoryMongoExceptionRouter
{
    /// <summary>MongoDB wire write error for duplicate key (11000).</summary>
    internal const int DuplicateKeyWriteErrorCode = 11000;

    /// <summary>
    /// Lookups have no special cases; every Mongo failure, including timeouts, becomes an
    /// ExceptionError.
    /// </summary>
    internal static Result<TEntity> MapAfterGetById<TEntity, TId>(MongoException ex, TId id)
        where TEntity : Domain.IEntity<TId>
    {
        // The id is discarded; the parameter keeps the signature uniform for customizing.
        _ = id;
        return Result.Error<TEntity>(new ExceptionError(ex));
    }

    internal static Result MapAfterAdd<TEntity, TId>(MongoException ex, TEntity entity)
        where TEntity : Domain.IEntity<TId>
    {
        // Only a write error with code 11000 counts as a duplicate. Bulk or other write exceptions
        // fall through to ExceptionError.
        if (ex is MongoWriteException writeException
            && writeException.WriteError?.Code == DuplicateKeyWriteErrorCode)
        {
            return Result.Error(new SimpleError(
                message: $"Entity with id '{entity.Id}' already exists.",
                code: "DUPLICATE",
                severity: ErrorSeverity.Error));
        }

        return Result.Error(new ExceptionError(ex));
    }

    internal static Result MapAfterReplace<TEntity, TId>(MongoException ex, TEntity entity)
        where TEntity : Domain.IEntity<TId>
    {
        // Replace has no duplicate handling; a unique index clash on another field comes back as
        // an ExceptionError.
        _ = entity;
        return Result.Error(new ExceptionError(ex));
    }

    internal static Result MapAfterDelete<TEntity, TId>(MongoException ex, TEntity entity)
        where TEntity : Domain.IEntity<TId>
    {
        _ = entity;
        return Result.Error(new ExceptionError(ex));
    }
}
