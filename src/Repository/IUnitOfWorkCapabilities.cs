namespace Velreza.Repository;

/// <summary>Lets a caller ask what a unit of work supports before relying on it.</summary>
public interface IUnitOfWorkCapabilities
{
    UnitOfWorkProfile Capabilities { get; }
}
