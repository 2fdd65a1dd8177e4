/*
 * Defines the SDK's exception family: FenlarioException carries an ErrorType, and each subclass
 * fixes that type in its constructor, so callers can catch the base class and branch on ErrorType.
 * The constructors are internal, so only SDK code creates these exceptions, and
 * UnexpectedException always requires an inner exception.
 */
using System;

namespace Fenlario.NET.Sdk.Core;

/// <summary>
/// Each value is set by exactly one subclass below.
/// </summary>
public enum ErrorType
{
    SdkUsageError,
    DeviceError,
    FeatureNotSupported,
    UnexpectedError
}

[Serializable]
public class FenlarioException : Exception
{
    public ErrorType ErrorType { get; }

    internal FenlarioException(string message, ErrorType errorType, Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorType = errorType;
    }
}

public class DeviceException : FenlarioException
{
    internal DeviceException(string message, Exception? innerException = null)
        : base(message, ErrorType.DeviceError, innerException)
    {
    }
}

public class FeatureNotSupportedException : FenlarioException
{
    internal FeatureNotSupportedException(string message)
        : base(message, ErrorType.FeatureNotSupported)
    {
    }
}

public class UnexpectedException : FenlarioException
{
    internal UnexpectedException(string message, Exception innerException)
        : base(message, ErrorType.UnexpectedError, innerException)
    {
    }
}

public class SdkUsageException : FenlarioException
{
    internal SdkUsageException(string message)
        : base(message, ErrorType.SdkUsageError)
    {
    }
}
