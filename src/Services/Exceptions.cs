namespace YtDlpQueueDesktop.Services;

/// <summary>
/// Gebruikersvriendelijke uitzondering voor een kapot cookies-bestand.
/// </summary>
public class CookiesFileException : Exception
{
    /// <summary>
    /// The message is meant to be shown directly to the user.
    /// </summary>
    public CookiesFileException(string message) : base(message) { }
}

/// <summary>
/// Uitzondering voor problemen met netwerkinterceptie.
/// </summary>
public class NetworkInterceptException : Exception
{
    /// <summary>
    /// Carries only a message. No inner exception is kept.
    /// </summary>
    public NetworkInterceptException(string message) : base(message) { }
}
