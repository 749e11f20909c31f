namespace CYVITIX.Integration.Core.Contracts;

/// <summary>
/// A connection attempt was refused; the message is written for the person connecting.
/// </summary>
public sealed class IntegrationConnectException : Exception
{
    public IntegrationConnectException(string message)
        : base(message)
    {
    }

    public IntegrationConnectException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
