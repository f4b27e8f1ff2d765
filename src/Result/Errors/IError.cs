namespace Velreza.Result.Errors;

/// <summary>What every error carries, so a caller can report any failure the same way.</summary>
public interface IError
{
    string Message { get; }
}
