namespace Velreza.Domain;

/// <summary>An entity is found, replaced and removed by its id.</summary>
public interface IEntity<TId>
{
    TId Id { get; }
}
