namespace BriveTra.Core.Exceptions;

/// <summary>
/// Base of the SDK's exceptions; ErrorCode is a short machine-readable code.
/// </summary>
public class BriveTraException : Exception
{
    public string? ErrorCode { get; }

    public BriveTraException(string message) : base(message) { }

    public BriveTraException(string message, string? errorCode) : base(message) => ErrorCode = errorCode;

    public BriveTraException(string message, Exception? innerException) : base(message, innerException) { }
}

/// <summary>
/// A value failed validation. ParamName and Value name the field and what it held.
/// </summary>
public class ValidationException : BriveTraException
{
    public string? ParamName { get; }
    public object? Value { get; }

    public ValidationException(string message) : base(message, "VALIDATION_ERROR") { }

    public ValidationException(string message, string? paramName) : this(message) => ParamName = paramName;

    public ValidationException(string message, string? paramName, object? value) : this(message, paramName) => Value = value;
}

/// <summary>
/// An order was refused before or by the server.
/// </summary>
public class OrderException : BriveTraException
{
    public OrderException(string message) : base(message, "ORDER_ERROR") { }
}

/// <summary>
/// Login, token or access failure.
/// </summary>
public class AuthenticationException : BriveTraException
{
    public AuthenticationException(string message) : base(message, "AUTHENTICATION_ERROR") { }
}

/// <summary>
/// Network or server failure.
/// </summary>
public class ConnectionException : BriveTraException
{
    public ConnectionException(string message) : base(message, "CONNECTION_ERROR") { }

    public ConnectionException(string message, Exception? innerException) : base(message, innerException) { }
}
