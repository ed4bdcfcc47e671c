namespace MouseSuite.Core.Actions;

/// <summary>
/// Thrown when a stored action type is unknown or its parameters are not JSON of that type's shape.
/// </summary>
public sealed class ActionPayloadNormalizationException : Exception
{
    public ActionPayloadNormalizationException(string message)
        : base(message)
    {
    }

    public ActionPayloadNormalizationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
