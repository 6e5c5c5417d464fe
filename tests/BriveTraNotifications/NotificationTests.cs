using BriveTra.Core.Enums;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Notifications.Mails;
using Tests.BriveTraClient;
using Xunit;

namespace Tests.BriveTraNotifications;

[Collection(StandInCollection.Name)]
public class NotificationTests
{
    private static readonly SymbolId EurUsd = new(1);

    [Fact]
    public async Task Alert_IsCreatedPushedWhenHitUpdatedAndDeleted()
    {
        await using var s = await StandInClient.StartAsync();
        var notifications = s.Client.Notifications;
        var pushed = new List<Alert>();
        // The lock is needed because the handler adds on the event thread while the wait below
        // reads the list.
        s.Client.Session.EventHandler.AlertReceived += (_, alert) => { lock (pushed) pushed.Add(alert); };

        // The wait below expects a push whose hit price exceeds 0.5, so the bid has to rise above
        // this BidGreater threshold for the alert to fire.
        var created = await notifications.CreateAlertAsync(new NewAlertRequest
        {
            SymbolId = EurUsd, Condition = EnAlertConditions.BidGreater, Type = EnAlertType.SoundAlertType, Value = 0.5
        });
        Assert.True(created.Success, created.Message);
        var id = created.Data!.Id;
        await StandInClient.WaitUntilAsync(() => { lock (pushed) return pushed.Any(a => a.Id == id && a.HitPrice > 0.5); }, "the hit alert");

        var updated = await notifications.UpdateAlertsAsync(new UpdateAlertRequest
        {
            Id = id, SymbolId = EurUsd, Condition = EnAlertConditions.BidLess, Type = EnAlertType.SoundAlertType, Value = 0.5, Enabled = true
        });
        Assert.True(updated.Success, updated.Message);
        // The returned alert already carries the new condition, with no separate read.
        Assert.Equal(EnAlertConditions.BidLess, updated.Data!.Condition);

        var deleted = await notifications.DeleteAlertAsync(id);
        Assert.True(deleted.Success, deleted.Message);
        // The cache is checked right after the delete, so the delete itself has to drop the alert
        // from it.
        Assert.DoesNotContain(notifications.GetCachedAlerts(), a => a.Id == id);
    }

    [Fact]
    public async Task Alerts_ListHoldsTheAlertsOfAnEarlierSession_AfterOneIsCreated()
    {
        await using var s = await StandInClient.StartAsync();
        var earlier = await s.Client.Notifications.CreateAlertAsync(new NewAlertRequest
        {
            SymbolId = EurUsd, Condition = EnAlertConditions.BidGreater, Type = EnAlertType.SoundAlertType, Value = 100
        });
        Assert.True(earlier.Success, earlier.Message);
        // Logging out ends the first session while the alert it created stays on the server.
        await s.Client.LogoutAsync().WaitAsync(TimeSpan.FromSeconds(15));

        // A second client, built the same way, logs in as the same user with caches that start
        // empty.
        using var next = StandInClient.Build(s.BaseUrl);
        await next.LoginAsync(StandInClient.User, StandInClient.Password).WaitAsync(TimeSpan.FromSeconds(30));
        try
        {
            // Creating one alert first is the case under test: the list fetched after a create
            // must still include the earlier session's alerts.
            var created = await next.Notifications.CreateAlertAsync(new NewAlertRequest
            {
                SymbolId = EurUsd, Condition = EnAlertConditions.BidGreater, Type = EnAlertType.SoundAlertType, Value = 101
            });
            Assert.True(created.Success, created.Message);

            var all = await next.Notifications.GetAllAlertsAsync();
            Assert.True(all.Success, all.Message);
            Assert.Contains(all.Data!, a => a.Id == earlier.Data!.Id);
            Assert.Contains(all.Data!, a => a.Id == created.Data!.Id);
        }
        finally
        {
            // Logging next out here matters because s only logs out its own client, which is
            // already logged out.
            await next.LogoutAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
    }

    [Fact]
    public async Task Mail_IsListedReadSentPushedAndDeleted()
    {
        await using var s = await StandInClient.StartAsync();
        var notifications = s.Client.Notifications;
        var pushed = new List<Mail>();
        s.Client.Session.EventHandler.MailReceived += (_, mail) => { lock (pushed) pushed.Add(mail); };

        var inbox = await notifications.GetAllMailsAsync();
        var welcome = Assert.Single(inbox.Data!, m => m.Subject == "Welcome");
        var body = await notifications.GetMailAsync(welcome.Id);
        // The mail body names the user 5001.
        Assert.Contains("5001", body.Data);

        // Mailing one's own user name makes the server push the mail back to this client's events
        // socket.
        var sent = await notifications.SendNewMailAsync(new NewMailToUsernameRequest
        {
            ToUserType = (int)EnUsersType.Client, ToUsername = StandInClient.User, Subject = "Note to self", Content = "Hello"
        });
        Assert.True(sent.Success, sent.Message);
        await StandInClient.WaitUntilAsync(() => { lock (pushed) return pushed.Any(m => m.Subject == "Note to self"); }, "the pushed mail");

        var deleted = await notifications.DeleteMailAsync(welcome.Id);
        Assert.True(deleted.Success, deleted.Message);
        inbox = await notifications.GetAllMailsAsync();
        Assert.DoesNotContain(inbox.Data!, m => m.Id == welcome.Id);

        // A pushed deletion is passed on to the mail service's subscribers.
        using var rest = new RestApiClient(new HttpConfig { BaseUrl = s.BaseUrl });
        var mails = new MailService(rest);
        var gone = 0ul;
        mails.MailDeleted += (_, id) => gone = id;
        // Event type 3 carries the id of the deleted mail; the doubled braces are literal braces
        // in the interpolated string.
        new MailHandler(mails).HandleMessage($"{{\"eventType\":3,\"value\":{{\"Id\":{welcome.Id}}}}}");
        await StandInClient.WaitUntilAsync(() => gone == welcome.Id, "the passed-on mail deletion", 5);
    }

    [Fact]
    public async Task News_AreListed()
    {
        await using var s = await StandInClient.StartAsync();

        var all = await s.Client.Notifications.GetAllNewsAsync();

        Assert.True(all.Success, all.Message);
        Assert.Contains(all.Data!, n => n.Title == "Gold edges higher on softer dollar");

        // Refresh asks the server again instead of serving the list it holds.
        foreach (var n in all.Data!) n.Title = "held";
        // Had the refresh returned the held objects, every title would read held and this assert
        // would fail.
        var again = await s.Client.Notifications.GetAllNewsAsync();
        Assert.Contains(again.Data!, n => n.Title == "Gold edges higher on softer dollar");
    }
}
