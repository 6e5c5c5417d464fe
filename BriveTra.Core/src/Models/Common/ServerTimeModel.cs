namespace BriveTra.Core.Models.Common;

/// <summary>
/// Answer of GET /api/ServerTime.
/// </summary>
public class ServerTimeModel
{
    public DateTime? ServerUtc { get; set; }
}
