using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Dialogs;
using GARVARIA.UI.Services;
using GARVARIA.UI.TextDisclaimer;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views
{
    public partial class RegisterWindow : Window
    {
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        internal Button MinimizeBtn;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        internal Button CloseBtn;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        internal Border DemoCard;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        internal Border ExistingCard;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        internal Avalonia.Controls.AutoCompleteBox CountryAutoComplete;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        internal Button CountryDropdownToggle;

        public RegisterWindowModel ViewModel { get; }
        public bool PreSelectExistingAccount { get; set; } = false;

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetPosition(this);
            if (point.Y <= 26)
            {
                BeginMoveDrag(e);
            }
        }

        private void DemoCard_Click(object? sender, PointerPressedEventArgs e)
        {
            if (ViewModel != null)
            {
                if (!ViewModel.IsDemoAvailable)
                {
                    e.Handled = true;
                    return;
                }

                ViewModel.IsDemoAccount = true;
                ViewModel.IsConnectExisting = false;
            }
            e.Handled = true;
        }

        private void ExistingCard_Click(object? sender, PointerPressedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.IsConnectExisting = true;
                ViewModel.IsDemoAccount = false;
            }
            e.Handled = true;
        }

        private void HedgeCheckbox_Click(object? sender, PointerPressedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.UseHedge = !ViewModel.UseHedge;
            }
            e.Handled = true;
        }

        private void TermsCheckbox_Click(object? sender, PointerPressedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.AgreeTerms = !ViewModel.AgreeTerms;
            }
            e.Handled = true;
        }

        private void RememberMeCheckbox_Click(object? sender, PointerPressedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.RememberMe = !ViewModel.RememberMe;
            }
            e.Handled = true;
        }

        private async void CopyField_Click(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Button button) return;

            var textToCopy = button.Tag as string;
            if (string.IsNullOrEmpty(textToCopy)) return;

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

            if (clipboard != null)
            {
                await clipboard.SetTextAsync(textToCopy);
            }

            e.Handled = true;
        }

        private async void CopyFieldButton_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            var textToCopy = button.Tag as string;
            if (string.IsNullOrEmpty(textToCopy)) return;

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

            if (clipboard != null)
            {
                await clipboard.SetTextAsync(textToCopy);
            }
        }

        private void ToggleMaskButton_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            var fieldType = button.Tag as string;
            if (string.IsNullOrEmpty(fieldType)) return;

            if (ViewModel == null) return;

            switch (fieldType)
            {
                case "Password":
                    ViewModel.IsPasswordMasked = !ViewModel.IsPasswordMasked;

                    break;

                case "InvestorPassword":
                    ViewModel.IsInvestorPasswordMasked = !ViewModel.IsInvestorPasswordMasked;

                    break;
            }
        }

        private async void CopyAllField_Click(object? sender, PointerPressedEventArgs e)
        {
            if (ViewModel != null)
            {
                string allCredentials = ViewModel.GetClipboardCredentialsText();

                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(allCredentials);
                }
            }
            e.Handled = true;
        }

        private async void OnSaveTxtRequested(object? sender, EventArgs e)
        {
            await SaveCredentialsTxtAsync();
        }

        private async Task SaveCredentialsTxtAsync()
        {
            if (ViewModel == null)
            {
                return;
            }

            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.StorageProvider == null) return;

                var options = new FilePickerSaveOptions
                {
                    Title = "Save account credentials",
                    SuggestedFileName = ViewModel.GetCredentialsSuggestedFileName(),
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("Text file")
                        {
                            Patterns = new[] { "*.txt" },
                            MimeTypes = new[] { "text/plain" }
                        }
                    }
                };

                var file = await topLevel.StorageProvider.SaveFilePickerAsync(options);
                if (file == null)
                {
                    return;
                }

                await using var stream = await file.OpenWriteAsync();
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(ViewModel.GetAllCredentialsText());
                await writer.FlushAsync();
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Trade, $"Failed to save account credentials: {ex.Message}");
            }
        }

        private void CountryDropdownToggle_Click(object? sender, RoutedEventArgs e)
        {
            var autoComplete = this.FindControl<AutoCompleteBox>("CountryAutoComplete");
            if (autoComplete != null)
            {
                if (autoComplete.IsDropDownOpen)
                {
                    autoComplete.IsDropDownOpen = false;
                }
                else
                {
                    if (ViewModel != null)
                    {
                        ViewModel.SelectedPhoneCountry = null;
                        ViewModel.CountryInputText = string.Empty;
                    }

                    autoComplete.SelectedItem = null;
                    autoComplete.Text = string.Empty;
                    autoComplete.Focus();
                    autoComplete.IsDropDownOpen = true;
                }
            }
            e.Handled = true;
        }

        private void OnMinimizeClick(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            ViewModel?.Cleanup();
            Close();
        }

        private async Task ShowRiskDisclosureIfNeededAsync()
        {
            try
            {
                if (!RiskDisclosureText.HasContent)
                {
                    return;
                }

                var authenticationService = GARVARIA.Infrastructure.Services.AuthenticationService.Instance;
                var server = authenticationService.SelectedServer;
                var accountId = authenticationService.UserId?.ToString();

                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(accountId))
                {
                    return;
                }

                var acceptanceService = RiskDisclosureAcceptanceService.Instance;
                if (acceptanceService.HasAccepted(server, accountId))
                {
                    return;
                }

                if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ||
                    desktop.MainWindow == null)
                {
                    return;
                }

                var dialog = new RiskDisclosureWindow();
                await dialog.ShowDialog(desktop.MainWindow);

                acceptanceService.MarkAccepted(server, accountId);
                Journal.Add(JournalSource.Trade, $"Risk Disclosure acknowledged for account '{accountId}' on server '{server}' (Open Account)");
            }
            catch (Exception)
            {

            }
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            var scope = this.FindNameScope();
            MinimizeBtn = scope?.Find<Button>("MinimizeBtn");
            CloseBtn = scope?.Find<Button>("CloseBtn");
            DemoCard = scope?.Find<Border>("DemoCard");
            ExistingCard = scope?.Find<Border>("ExistingCard");
            CountryAutoComplete = scope?.Find<Avalonia.Controls.AutoCompleteBox>("CountryAutoComplete");
            CountryDropdownToggle = scope?.Find<Button>("CountryDropdownToggle");
        }

        private void OnRegistrationCompleted(object s, EventArgs e) => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            new Func<Task>(async () =>
            {
                this.Close();
                await ShowRiskDisclosureIfNeededAsync();
                return;
            }));

        private void OnCloseRequested(object s, EventArgs e) => this.Close();

        private void OnWindowOpened(object s, EventArgs e)
        {
            // Pre-select Existing Account step if requested
            if (PreSelectExistingAccount)
            {
                ViewModel.IsConnectExisting = true;
                ViewModel.IsDemoAccount = false;
                ViewModel.CurrentStep = 1;
            }
        }

        private void OnWindowClosed(object s, EventArgs e) => ViewModel.SaveTxtRequested -= OnSaveTxtRequested;
    }
}
