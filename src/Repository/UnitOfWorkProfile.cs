/*
 * Holds, immutably, what one unit of work can do. The constructor sets the commit mode and three
 * support flags once, and after that they can only be read. A caller that gets a profile through
 * IUnitOfWorkCapabilities can check these values before relying on a feature.
 */
namespace Velreza.Repository;

/// <summary>What a unit of work supports, fixed per implementation.</summary>
public sealed class UnitOfWorkProfile
{
    public UnitOfWorkProfile(
        UnitOfWorkCommitMode commitMode,
        bool supportsArbitraryPastCommitState,
        bool supportsSessionOrTransactionScopedPrivateCache,
        bool supportsRepositoryBuilderMethods)
    {
        CommitMode = commitMode;
        SupportsArbitraryPastCommitState = supportsArbitraryPastCommitState;
        SupportsSessionOrTransactionScopedPrivateCache = supportsSessionOrTransactionScopedPrivateCache;
        SupportsRepositoryBuilderMethods = supportsRepositoryBuilderMethods;
    }

    public UnitOfWorkCommitMode CommitMode { get; }

    public bool SupportsArbitraryPastCommitState { get; }

    public bool SupportsSessionOrTransactionScopedPrivateCache { get; }

    public bool SupportsRepositoryBuilderMethods { get; }
}
