namespace BriveTra.Core.Models.Account.Sessions;

/// <summary>
/// One signed-in session of the client (v2 client sessions).
/// </summary>
public class ClientSessionDto
{
    public long SessionId { get; set; }
    public string? SessionType { get; set; }
    public string? Ip { get; set; }
    public DateTime LoginTime { get; set; }
    public bool IsActive { get; set; }
    public string? ChildName { get; set; }
}

/// <summary>
/// Body of POST /api/v2/client/Sessions/Disconnect.
/// </summary>
public class DisconnectSessionRequestV2
{
    public string SessionId { get; set; } = string.Empty;
}

/// <summary>
/// Answer of POST /api/v2/client/Sessions/Disconnect.
/// </summary>
public class DisconnectSessionResponseV2
{
    public string? Message { get; set; }
}
