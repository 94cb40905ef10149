namespace CalsaRix.Core;

/// <summary>
/// A failed call to api/app.php. Status is the HTTP status, 0 when the server was not reached at all.
/// </summary>
public sealed class ApiException : Exception
{
    public int Status { get; }

    /// <summary>The server says the session is over (login:true).</summary>
    public bool Login { get; }

    /// <summary>The account was blocked by an admin (adminBlocked).</summary>
    public bool Blocked { get; }

    /// <summary>No answer from the server — offline, not a real error.</summary>
    public bool IsNetwork => Status == 0;

    public ApiException(string message, int status, bool login, bool blocked) : base(message)
    {
        Status = status;
        Login = login;
        Blocked = blocked;
    }
}
