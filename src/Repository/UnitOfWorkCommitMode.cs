namespace Velreza.Repository;

/// <summary>Who starts the transaction that a unit of work commits.</summary>
public enum UnitOfWorkCommitMode
{
    /// <summary>The caller starts it on a shared session; the unit of work only commits.</summary>
    ExplicitExternal,
}
