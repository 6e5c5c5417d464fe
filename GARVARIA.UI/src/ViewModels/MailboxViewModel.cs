/*
 * Shows the account's mail list. LoadAsync replaces it, newest first; ReadAsync and DeleteAsync
 * call the server, then change local state. Server calls run on the calling thread, but every list
 * or selection change goes through UiThread.RunAsync. UnreadCount is computed and nothing observes
 * a mail's Unread flag, so each change raises its property-changed notification by hand. Status
 * shows either the count or the last failure message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BriveTra.Core.Models.Notifications.Mails;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The Mailbox pane: the account's mails (new ones pushed by the server appear at once), reading
/// one (which marks it read on the server), deleting one.
/// </summary>
public partial class MailboxViewModel : ObservableObject
{
    [ObservableProperty] private Mail? _selectedMail;
    [ObservableProperty] private string _selectedContent = string.Empty;
    [ObservableProperty] private string? _status;

    public MailboxViewModel()
    {
        // Pushed mails arrive through OnMailReceived, possibly off the UI thread.
        ManagerEventBus.Instance.MailReceived += OnMailReceived;
        // The count follows the list (a load, a pushed mail, a delete).
        Mails.CollectionChanged += (_, _) => Status = $"{Mails.Count} mail(s)";
    }

    public ObservableCollection<Mail> Mails { get; } = new();

    /// <summary>
    /// Counted on each read; nothing refreshes it except the explicit notifications below.
    /// </summary>
    public int UnreadCount => Mails.Count(m => m.Unread);

    public async Task LoadAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        // Without a client, loading does nothing and leaves Status as it was.
        if (client == null)
            return;
        var response = await client.Notifications.GetAllMailsAsync();
        // Covers both a null response and one reporting failure.
        if (response?.Success != true)
        {
            Status = response?.Message ?? "Mails not loaded";
            return;
        }
        await UiThread.RunAsync(() =>
        {
            Mails.Clear();
            // A null Data gives an empty list; mails are sorted by DateTime, newest first.
            foreach (var mail in (response.Data ?? Enumerable.Empty<Mail>()).OrderByDescending(m => m.DateTime))
                Mails.Add(mail);
            Status = $"{Mails.Count} mail(s)";
            OnPropertyChanged(nameof(UnreadCount));
        });
    }

    /// <summary>Reads the mail's text from the server (marking it read) and shows it.</summary>
    public async Task<string?> ReadAsync(Mail mail)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || mail == null)
            return null;
        var response = await client.Notifications.GetMailAsync(mail.Id);
        if (response?.Success != true)
        {
            Status = response?.Message ?? "Mail not read";
            return null;
        }
        await UiThread.RunAsync(() =>
        {
            // Cleared locally to match the server, which marks the mail read when it is fetched.
            mail.Unread = false;
            SelectedMail = mail;
            SelectedContent = response.Data ?? string.Empty;
            OnPropertyChanged(nameof(UnreadCount));
        });
        // May be null even on success; the pane then shows empty text.
        return response.Data;
    }

    public async Task<bool> DeleteAsync(Mail mail)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || mail == null)
            return false;
        var response = await client.Notifications.DeleteMailAsync(mail.Id);
        if (response?.Success != true)
        {
            Status = response?.Message ?? "Mail not deleted";
            return false;
        }
        await UiThread.RunAsync(() =>
        {
            Mails.Remove(mail);
            // Clears the selection only when it is this very object, not merely a mail with the
            // same Id.
            if (ReferenceEquals(SelectedMail, mail))
            {
                SelectedMail = null;
                SelectedContent = string.Empty;
            }
            OnPropertyChanged(nameof(UnreadCount));
        });
        return true;
    }

    private void OnMailReceived(object? sender, Mail mail)
    {
        if (mail == null)
            return;
        // Fire-and-forget: the journal line, sound and toast below run without waiting for the
        // insert, and run even for a duplicate.
        _ = UiThread.RunAsync(() =>
        {
            // Skips a mail whose Id is already listed; a new one goes to the top, keeping
            // newest-first order.
            if (Mails.All(m => m.Id != mail.Id))
                Mails.Insert(0, mail);
            OnPropertyChanged(nameof(UnreadCount));
        });
        Journal.Add(JournalSource.System, $"New mail from {mail.SenderName}: {mail.Subject}");
        // A sound failure is swallowed so the toast is still shown.
        try { SoundService.Instance.PlaySound(SoundType.Notification); } catch { }
        ToastService.Instance.ShowInfo(mail.Subject, $"New mail from {mail.SenderName}");
    }
}
