namespace Velreza.Result.Errors;

/// <summary>An unexpected failure; keeps the exception so nothing about it is lost.</summary>
public sealed class ExceptionError : IError
{
    public ExceptionError(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }

    public string Message => Exception.Message;
}
