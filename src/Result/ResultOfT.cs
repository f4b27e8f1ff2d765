namespace Velreza.Result;

using Velreza.Result.Errors;

/// <summary>A <see cref="Result"/> that also carries the value produced on success.</summary>
public sealed class Result<T> : Result
{
    internal Result(T? value, IError? errors)
        : base(errors)
    {
        Value = value;
    }

    /// <summary>The value on success; default when the result is an error.</summary>
    public T? Value { get; }
}
