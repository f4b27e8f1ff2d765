namespace Velreza.Result.Errors;

/// <summary>How serious an error is.</summary>
public enum ErrorSeverity
{
    Error,
}
