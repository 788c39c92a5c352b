using System.Diagnostics.CodeAnalysis;

namespace ObvaTix.Application.Common;

/// <summary>
/// An expected failure: a stable machine code, a human message and, for validation, the
/// per-field messages.
/// </summary>
public sealed record Error(ErrorKind Kind, string Code, string Message, IReadOnlyDictionary<string, string[]>? Details = null)
{
    public static Error Validation(string code, string message, IReadOnlyDictionary<string, string[]>? details = null)
        => new(ErrorKind.Validation, code, message, details);

    /// <summary>The code is "&lt;entity&gt;.not_found"; the id, when given, is named in the message.</summary>
    public static Error NotFound(string entity, object? id = null)
        => new(ErrorKind.NotFound, entity + ".not_found", id is null ? $"The {entity} was not found." : $"The {entity} '{id}' was not found.");

    public static Error Conflict(string code, string message) => new(ErrorKind.Conflict, code, message);

    public static Error Forbidden(string message) => new(ErrorKind.Forbidden, "forbidden", message);

    public static Error Unauthorized(string code, string message) => new(ErrorKind.Unauthorized, code, message);

    public static Error Unavailable(string code, string message) => new(ErrorKind.Unavailable, code, message);
}

/// <summary>The outcome of an operation that returns nothing: success, or one <see cref="Common.Error"/>.</summary>
public sealed class Result
{
    private Result(Error? error) => Error = error;

    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Error is null;

    public Error? Error { get; }

    public static Result Success() => new(null);

    public static implicit operator Result(Error error) => new(error);
}

/// <summary>
/// The outcome of an operation that returns a value: the value on success, otherwise one
/// <see cref="Common.Error"/>. Both convert implicitly, so a service simply returns either.
/// </summary>
public sealed class Result<T>
{
    private Result(T? value, Error? error)
    {
        Value = value;
        Error = error;
    }

    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Error is null;

    public T? Value { get; }

    public Error? Error { get; }

    public static Result<T> Success(T value) => new(value, null);

    public static implicit operator Result<T>(T value) => Success(value);

    public static implicit operator Result<T>(Error error) => new(default, error);
}
