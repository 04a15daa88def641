/*
 * Carries success or failure as values. Result and Result<T> each hold a QuadarelError that is
 * null on success. QuadarelException turns a failure back into an exception when ThrowIfFailure or
 * Value is used. A default-constructed Result or Result<T> therefore counts as success.
 */
namespace PelreNix.Common;

/// <summary>
/// Loop iç akışı Result taşır; exception sadece uygulama sınırında.
/// </summary>
public sealed record QuadarelError(string Code, string Message, Exception? Exception = null)
{
    /// <summary>
    /// None is a ready-made error record. The Result types never store it, since they mark success
    /// with a null error.
    /// </summary>
    public static readonly QuadarelError None = new("None", "OK");
}

public readonly struct Result
{
    private readonly QuadarelError? _error;
    private Result(QuadarelError? error) => _error = error;

    public bool IsSuccess => _error is null;
    public bool IsFailure => _error is not null;

    public static Result Ok()  => new(null);
    public static Result Fail(string code, string message, Exception? ex = null)
        => new(new QuadarelError(code, message, ex));

    /// <summary>Başarısızsa hatayı döndürür; başarılıysa InvalidOperationException fırlatır.
    /// Caller <c>if (!result.IsSuccess)</c> kontrol ederek kullanmalı.</summary>
    public QuadarelError GetError() => _error ?? throw new InvalidOperationException("Result is successful.");
    public void ThrowIfFailure()
    { if (_error is not null) throw new QuadarelException(_error.Code, _error.Message, _error.Exception); }

    /// <summary>
    /// Returns the given value on success and the type's default on failure, so As(5) gives 5 or 0.
    /// </summary>
    public TValue As<TValue>(TValue value) where TValue : struct
        => IsSuccess ? value : default;
}

public readonly struct Result<T>
{
    private readonly T _value;
    private readonly QuadarelError? _error;
    private Result(T value, QuadarelError? error) { _value = value; _error = error; }

    public bool IsSuccess => _error is null;
    public bool IsFailure => _error is not null;

    public static Result<T> Ok(T value) => new(value, null);
    /// <summary>
    /// A failed Result&lt;T&gt; stores default as its value. ValueOrDefault replaces it with the
    /// caller's fallback, and Value throws instead of returning it.
    /// </summary>
    public static Result<T> Fail(string code, string message, Exception? ex = null)
        => new(default!, new QuadarelError(code, message, ex));

    /// <summary>
    /// Throws QuadarelException on failure. Use ValueOrDefault to avoid throwing.
    /// </summary>
    public T Value
    {
        get
        {
            if (_error is not null)
                throw new QuadarelException(_error.Code, _error.Message, _error.Exception);
            return _value;
        }
    }

    public QuadarelError GetError() => _error ?? throw new InvalidOperationException("Result is successful.");
    public T ValueOrDefault(T fallback) => _error is null ? _value : fallback;
    /// <summary>
    /// Map calls f only on success. A failure keeps its code, message and inner exception under the
    /// new type.
    /// </summary>
    public Result<TOther> Map<TOther>(Func<T, TOther> f)
        => IsSuccess ? Result<TOther>.Ok(f(_value)) : Result<TOther>.Fail(_error!.Code, _error!.Message, _error!.Exception);

    /// <summary>
    /// Converting to the untyped Result drops the value but keeps the error's code, message and
    /// inner exception.
    /// </summary>
    public static implicit operator Result(Result<T> r) => r.IsSuccess ? Result.Ok() : Result.Fail(r._error!.Code, r._error!.Message, r._error!.Exception);
}

/// <summary>Uygulama sınırında typed catch için fırlatılan exception.</summary>
public sealed class QuadarelException : Exception
{
    public string Code { get; }
    /// <summary>
    /// Code carries the Result error code alongside the message and inner exception.
    /// </summary>
    public QuadarelException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;
}
