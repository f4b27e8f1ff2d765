namespace Velreza.Result;

using Velreza.Result.Errors;

/// <summary>
/// Outcome of an operation that reports failure as a value, so callers branch on it instead of
/// catching exceptions.
/// </summary>
public class Result
{
    protected Result(IError? errors)
    {
        Errors = errors;
    }

    public bool IsSuccess => Errors is null;

    /// <summary>The error of a failed result; null on success.</summary>
    public IError? Errors { get; }

    public static Result Success() => new(errors: null);

    public static Result<T> Success<T>(T value) => new(value: value, errors: null);

    public static Result Error(IError error) => new(errors: error);

    public static Result<T> Error<T>(IError error) => new(value: default, errors: error);
}
