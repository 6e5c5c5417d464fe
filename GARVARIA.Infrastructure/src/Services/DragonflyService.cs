using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Account facts of the current session for the task manager's device page, read from
/// AuthenticationService and the client session.
/// </summary>
public sealed class DragonflyService
{
    private static readonly Lazy<DragonflyService> _instance = new(() => new DragonflyService());

    private DragonflyService()
    {
    }

    public static DragonflyService Instance => _instance.Value;

    public AccountInfo GetAccountInfo()
    {
        var auth = AuthenticationService.Instance;
        var session = BriveTraClientService.Instance.Client?.Session;

        return new AccountInfo(
            auth.IsAuthenticated,
            session?.AccountId,
            auth.FullName,
            session?.LoginTime ?? auth.CurrentLoginTime ?? DateTime.MinValue,
            auth.IsTradingAllowed ? "Trading" : "Read-only");
    }

    public sealed record AccountInfo(
        bool IsLoggedIn,
        AccountId? SubAccount,
        string? Name,
        DateTime LoginTime,
        string MemberGroup);
}
