using System;

namespace MouseSuite.App.Profiles.Mapping;

/// <summary>
/// Error raised for form-to-payload problems. Because it derives from InvalidOperationException,
/// handlers for that base type also catch it.
/// </summary>
public sealed class ActionFormPayloadException : InvalidOperationException
{
    public ActionFormPayloadException(string message)
        : base(message)
    {
    }

    public ActionFormPayloadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
