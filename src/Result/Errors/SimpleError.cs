namespace Velreza.Result.Errors;

/// <summary>
/// An expected failure, told apart from others by its code (such as NOT_FOUND or DUPLICATE).
/// </summary>
public sealed class SimpleError : IError
{
    public SimpleError(string message, string code, ErrorSeverity severity)
    {
        Message = message;
        Code = code;
        Severity = severity;
    }

    public string Message { get; }

    public string Code { get; }

    public ErrorSeverity Severity { get; }
}
