using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Notifications.Mails;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The compose window's mail: a new mail goes to a broker department (Support unless another is
/// chosen), a reply goes back to the sender of the original mail. Subject and body must not be
/// empty. Body and BodyText are one text (the window binds Body, its code reads BodyText), as are
/// SelectedLineSpacing and LineSpacing.
/// </summary>
public partial class ComposeEmailViewModel : ObservableObject
{
    /// <summary>The broker's departments (server ids).</summary>
    public static readonly IReadOnlyDictionary<ulong, string> Departments = new Dictionary<ulong, string>
    {
        [1] = "Dealing",
        [2] = "Support",
        [3] = "Accounts"
    };

    [ObservableProperty] private string _subject = string.Empty;
    [ObservableProperty] private string _body = string.Empty;
    [ObservableProperty] private string _selectedFontFamily = "Manrope";
    [ObservableProperty] private double _selectedFontSize = 11;
    [ObservableProperty] private double _selectedLineSpacing = 1.5;
    [ObservableProperty] private bool _isBold;
    [ObservableProperty] private bool _isItalic;
    [ObservableProperty] private bool _isUnderline;
    [ObservableProperty] private bool _isStrikethrough;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _textAlignment = "Left";
    [ObservableProperty] private ulong _departmentId = 2;
    [ObservableProperty] private string? _toUsername;

    public string Date { get; } = DateTime.Now.ToString("yyyy.MM.dd HH:mm");

    /// <summary>The reply's original mail id, or null for a new mail.</summary>
    public ulong? ReplyToMailId { get; private set; }

    public string To => !string.IsNullOrEmpty(ToUsername) ? ToUsername!
        : Departments.TryGetValue(DepartmentId, out var name) ? name : $"Department {DepartmentId}";

    public string BodyText
    {
        get => Body;
        set => Body = value;
    }

    public double LineSpacing
    {
        get => SelectedLineSpacing;
        set => SelectedLineSpacing = value;
    }

    public IReadOnlyList<string> FontFamilies { get; } = new[] { "Manrope", "Inter", "Arial", "Segoe UI", "Courier New" };
    public IReadOnlyList<double> FontSizes { get; } = new double[] { 9, 10, 11, 12, 14, 16, 18, 24 };
    public IReadOnlyList<double> LineSpacings { get; } = new[] { 1.0, 1.15, 1.5, 2.0 };

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool CanSend => !IsSending;

    partial void OnBodyChanged(string value) => OnPropertyChanged(nameof(BodyText));
    partial void OnSelectedLineSpacingChanged(double value) => OnPropertyChanged(nameof(LineSpacing));
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));
    partial void OnIsSendingChanged(bool value) => OnPropertyChanged(nameof(CanSend));
    partial void OnToUsernameChanged(string? value) => OnPropertyChanged(nameof(To));
    partial void OnDepartmentIdChanged(ulong value) => OnPropertyChanged(nameof(To));

    /// <summary>
    /// Prepares a reply: "Re: " subject, the original quoted under the cursor, and the original
    /// sender as recipient (looked up when sending).
    /// </summary>
    public void InitializeReply(ulong replyToMailId, string originalSubject, string originalBody)
    {
        ReplyToMailId = replyToMailId;
        Subject = originalSubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? originalSubject : "Re: " + originalSubject;
        var quoted = string.Join(Environment.NewLine, (originalBody ?? string.Empty).Split('\n').Select(l => "> " + l.TrimEnd('\r')));
        Body = Environment.NewLine + Environment.NewLine + quoted;
    }

    /// <summary>
    /// Sends the mail; false (with ErrorMessage) when the subject or body is empty, the recipient
    /// is unknown or the server refuses.
    /// </summary>
    public async Task<bool> SendEmailAsync()
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(Subject))
        {
            ErrorMessage = "Please enter a subject.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(Body))
        {
            ErrorMessage = "Please enter a message.";
            return false;
        }

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
        {
            ErrorMessage = "Not connected to the server.";
            return false;
        }

        IsSending = true;
        StatusMessage = "Sending...";
        try
        {
            if (ReplyToMailId is ulong replyId && string.IsNullOrEmpty(ToUsername))
            {
                var original = (await client.Notifications.GetAllMailsAsync())?.Data?.FirstOrDefault(m => m.Id == replyId);
                ToUsername = original?.SenderUsername;
                if (string.IsNullOrEmpty(ToUsername))
                {
                    ErrorMessage = "The sender of the original mail is unknown.";
                    return false;
                }
            }

            var response = !string.IsNullOrEmpty(ToUsername)
                ? await client.Notifications.SendNewMailAsync(new NewMailToUsernameRequest { ToUserType = (int)EnSenderType.Client, ToUsername = ToUsername!, Subject = Subject.Trim(), Content = Body })
                : await client.Notifications.SendNewMailAsync(new NewMailToDepartmentRequest { DepartmentId = DepartmentId, Subject = Subject.Trim(), Content = Body });
            if (response?.Success != true)
            {
                ErrorMessage = response?.Message ?? "The server did not accept the mail.";
                StatusMessage = null;
                return false;
            }

            StatusMessage = $"Sent to {To}.";
            Journal.Add(JournalSource.System, $"Mail sent to {To}: {Subject}");
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = null;
            return false;
        }
        finally
        {
            IsSending = false;
        }
    }
}
