/*
 * Builds a themed dialog entirely in code that shows an UpdateInfo (version, size, release notes,
 * mandatory flag) and runs the download-and-install flow through the UpdateService singleton. The
 * constructor assembles the control tree and keeps fields for the parts that change later. The
 * update button subscribes to the service's progress, status and error events, awaits
 * DownloadUpdateAsync, then passes ApplyUpdate an action that shuts the desktop application down.
 * Service callbacks are posted to the UI thread before they touch controls. _downloadCts is
 * non-null only while a download runs, and the Closing handler relies on that. The later button
 * either exits the app on a mandatory update or closes the dialog with RemindLaterRequested set.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Interface;

namespace GARVARIA.Application.Update
{
    /// <summary>
    /// Beautiful dialog to notify users about available updates
    /// </summary>
    public class UpdateWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly TextBlock _statusText;
        private readonly Avalonia.Controls.Button _updateButton;
        private readonly Avalonia.Controls.Button _laterButton;
        private readonly ProgressBar _progressBar;
        private readonly TextBlock _progressText;
        private readonly TextBlock _speedText;
        /// <summary>
        /// May hold null even though the type is non-nullable, because the constructor's parameter
        /// is optional. Every use goes through ?. or an explicit null check, and that pattern has
        /// to be kept.
        /// </summary>
        private readonly IThemeService _themeService;
        private readonly Border _outerBorder;
        private readonly TextBlock _titleText;
        private readonly Border _notesContainer;
        private readonly TextBlock _notesTitle;
        /// <summary>
        /// Created only when the update is mandatory. It stays null otherwise, and the assembly
        /// step skips it.
        /// </summary>
        private readonly Border? _mandatoryBanner;
        private readonly Border _errorPanel;
        private readonly TextBlock _errorText;
        private readonly StackPanel _progressPanel;
        private readonly StackPanel _buttonPanel;
        /// <summary>
        /// Created at the start of a download and disposed and set back to null in that method's
        /// finally block. A non-null value that has not been cancelled therefore means a download
        /// is in progress.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Holds DateTime.MinValue until the first click. OnDownloadProgress uses that value to
        /// skip the speed calculation before any download has started.
        /// </summary>
        private DateTime _downloadStartTime;
        
        /// <summary>
        /// Theme colors are chosen once here from isDark, always as a dark/light pair.
        /// OnThemeChanged repeats the same pairs for the controls kept in fields, so a color
        /// changed here must also be changed there.
        /// </summary>
        public UpdateWindow(UpdateInfo updateInfo, IThemeService? themeService = null)
        {
            _updateInfo = updateInfo;
            // The null-forgiving operator only silences the nullable warning. A null theme service
            // still ends up in the field and leads to light mode with no theme subscription.
            _themeService = themeService!;
            
            // The window is fixed-size and centered on its owner. The final size comes from
            // SizeToContent further down, so the minimums only act as a floor.
            Title = $"{Brand.DisplayName} Software Update";
            MinWidth = 500;
            MinHeight = 450;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SystemDecorations = SystemDecorations.Full;
            ExtendClientAreaToDecorationsHint = false;
            
            // With no theme service, the dialog always uses the light palette.
            bool isDark = _themeService?.IsDarkMode ?? false;
            
            // Modern gradient background
            Background = new SolidColorBrush(
                isDark ? Color.Parse("#0D1117") : Color.Parse("#FAFAFA")
            );
            
            // Outer border with modern shadow
            _outerBorder = new Border
            {
                Margin = new Avalonia.Thickness(16),
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(
                    isDark ? Color.Parse("#1C2128") : Color.Parse("#FFFFFF")
                ),
                BorderBrush = new SolidColorBrush(
                    isDark ? Color.Parse("#2D333B") : Color.Parse("#E0E0E0")
                ),
                BorderThickness = new Avalonia.Thickness(1),
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    Blur = isDark ? 40 : 30,
                    Spread = -5,
                    OffsetX = 0,
                    OffsetY = 8,
                    Color = isDark ? Color.Parse("#50000000") : Color.Parse("#30000000")
                })
            };
            
            // Vertical order in the dialog follows the order children are added to this panel
            // during assembly: header, notes, optional banner, error, progress, buttons.
            var mainPanel = new StackPanel
            {
                Margin = new Avalonia.Thickness(36, 28),
                Spacing = 22
            };
            
            // Header section
            var headerStack = new StackPanel { Spacing = 16 };
            
            // Animated update icon
            var iconBorder = new Border
            {
                Width = 88,
                Height = 88,
                CornerRadius = new CornerRadius(44),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#667eea"), 0),
                        new GradientStop(Color.Parse("#764ba2"), 1)
                    }
                },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    Blur = 20,
                    OffsetY = 6,
                    Color = Color.Parse("#40667eea")
                }),
                Child = new TextBlock
                {
                    Text = "🚀",
                    FontSize = 40,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            };
            
            // Kept in a field only so OnThemeChanged can recolor it; its text never changes.
            _titleText = new TextBlock
            {
                Text = "🎉 New Version Available!",
                FontSize = 24,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#E6EDF3") : Color.Parse("#1a1a1a")
                ),
                Margin = new Avalonia.Thickness(0, 4, 0, 0)
            };
            
            // Version badge
            var versionBadge = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#667eea"), 0),
                        new GradientStop(Color.Parse("#764ba2"), 1)
                    }
                },
                CornerRadius = new CornerRadius(22),
                Padding = new Avalonia.Thickness(20, 10),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = $"📦 Version {updateInfo.Version}",
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White
                }
            };
            
            // Version info grid
            var versionStack = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Avalonia.Thickness(0, 8, 0, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            
            // The current version comes straight from the UpdateService singleton, not from
            // updateInfo. The service must therefore be usable before this window is constructed.
            var currentVersionText = new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = $"Current: {UpdateService.Instance.CurrentVersion}",
                FontSize = 12,
                Opacity = 0.6,
                Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#768390") : Color.Parse("#616161")
                )
            };
            
            // The middle column is star-sized, but the grid is centered and auto-sized, so the
            // separator just sits between the two Auto columns.
            var separator = new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Text = "  •  ",
                FontSize = 12,
                Opacity = 0.6,
                Margin = new Avalonia.Thickness(8, 0)
            };
            
            // Shows the preformatted size string from UpdateInfo. The speed calculation uses
            // CurrentPlatformInfo.FileSize instead.
            var fileSizeText = new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Text = $"Size: {updateInfo.FileSizeFormatted}",
                FontSize = 12,
                Opacity = 0.6,
                Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#768390") : Color.Parse("#616161")
                )
            };
            
            // The column indexes set in each initializer, not the order added, decide where each
            // text sits in the grid.
            versionStack.Children.Add(currentVersionText);
            versionStack.Children.Add(separator);
            versionStack.Children.Add(fileSizeText);
            
            // Header order from top to bottom: icon, title, version badge, current version and
            // size line.
            headerStack.Children.Add(iconBorder);
            headerStack.Children.Add(_titleText);
            headerStack.Children.Add(versionBadge);
            headerStack.Children.Add(versionStack);
            
            // Release notes section
            _notesContainer = new Border
            {
                Background = new SolidColorBrush(
                    isDark ? Color.Parse("#161B22") : Color.Parse("#F8F9FA")
                ),
                CornerRadius = new CornerRadius(14),
                Padding = new Avalonia.Thickness(22, 18),
                BorderBrush = new SolidColorBrush(
                    isDark ? Color.Parse("#2D333B") : Color.Parse("#DEE2E6")
                ),
                BorderThickness = new Avalonia.Thickness(1.5)
            };
            
            // _notesTitle is the first child, so the notes scroll together with their heading.
            var notesStack = new StackPanel { Spacing = 12 };     
            _notesTitle = new TextBlock
            {
                Text = "✨ What's New:",
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#E6EDF3") : Color.Parse("#2d3748")
                ),
                Margin = new Avalonia.Thickness(0, 0, 0, 10)
            };
            // Kept in a field so its foreground can follow theme changes.
            notesStack.Children.Add(_notesTitle);
            
            // Each note becomes a two-column row with a check mark and wrapping text. An empty
            // ReleaseNotes sequence leaves only the "What's New" heading inside the container.
            foreach (var note in updateInfo.ReleaseNotes)
            {
                // The Auto column sizes to the check mark and the star column takes the remaining
                // width, so long notes wrap instead of widening the window.
                var noteItem = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*")
                };
                
                // The check mark uses one fixed color for both themes and is not touched by
                // OnThemeChanged.
                var bulletText = new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    Text = "✓",
                    FontSize = 18,
                    Foreground = new SolidColorBrush(Color.Parse("#10b981")),
                    Margin = new Avalonia.Thickness(0, 0, 10, 0),
                    FontWeight = FontWeight.Bold
                };
                
                // Note text colors are set only here; the rows are not kept in fields, so theme
                // changes do not reach them.
                var noteText = new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    Text = note,
                    FontSize = 13.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(
                        isDark ? Color.Parse("#ADBAC7") : Color.Parse("#4a5568")
                    ),
                    LineHeight = 22
                };
                
                // Bullet first, then text, matching columns 0 and 1.
                noteItem.Children.Add(bulletText);
                noteItem.Children.Add(noteText);
                notesStack.Children.Add(noteItem);
            }
            
            // MaxHeight 140 caps the notes area so a long list scrolls inside the dialog instead
            // of growing the window, which is sized to its content.
            _notesContainer.Child = new ScrollViewer
            {
                Content = notesStack,
                MaxHeight = 140
            };
            
            // Mandatory update warning with modern design
            if (updateInfo.Mandatory)
            {
                // The banner's colors are fixed at construction and are not updated by
                // OnThemeChanged.
                _mandatoryBanner = new Border
                {
                    Background = new SolidColorBrush(
                        isDark ? Color.Parse("#5C3D1F") : Color.Parse("#FFF3E0")
                    ),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Avalonia.Thickness(16, 12),
                    BorderBrush = new SolidColorBrush(Color.Parse("#FFB74D")),
                    BorderThickness = new Avalonia.Thickness(2),
                    Child = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 12,
                        Children =
                        {
                            new TextBlock
                            {
                                // Warning icon in its own TextBlock so it stays vertically
                                // centered against the wrapping message.
                                Text = "⚠️",
                                FontSize = 20,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "This update is mandatory. You must update to continue.",
                                FontSize = 13,
                                Foreground = new SolidColorBrush(
                                    isDark ? Color.Parse("#FFB74D") : Color.Parse("#E65100")
                                ),
                                TextWrapping = TextWrapping.Wrap,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                            }
                        }
                    }
                };
            }
            
            // Error display panel
            _errorPanel = new Border
            {
                Background = new SolidColorBrush(
                    isDark ? Color.Parse("#3D1F1F") : Color.Parse("#FFEBEE")
                ),
                CornerRadius = new CornerRadius(8),
                Padding = new Avalonia.Thickness(16, 12),
                BorderBrush = new SolidColorBrush(Color.Parse("#EF5350")),
                BorderThickness = new Avalonia.Thickness(2),
                IsVisible = false
            };
            
            // ShowError writes into this TextBlock and shows the hidden panel. Its foreground is
            // one of the colors recolored on theme change.
            _errorText = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#FF8A80") : Color.Parse("#C62828")
                )
            };
            
            // The error icon is top-aligned so it stays beside the first line when a multi-line
            // message wraps.
            _errorPanel.Child = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = "❌",
                        FontSize = 18,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
                    },
                    _errorText
                }
            };
            
            // Progress panel with modern design
            _progressPanel = new StackPanel
            {
                Spacing = 12,
                IsVisible = false
            };
            
            // Written by the click handler and by OnStatusChanged, which replaces it with whatever
            // status string the service reports.
            _statusText = new TextBlock
            {
                Text = "Preparing...",
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#ADBAC7") : Color.Parse("#424242")
                )
            };
            
            // The 0–100 range matches the integer percent that OnDownloadProgress assigns
            // directly, e.g. a progress of 40 fills two fifths of the bar.
            _progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Foreground = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#4CAF50"), 0),
                        new GradientStop(Color.Parse("#8BC34A"), 1)
                    }
                }
            };
            
            var progressInfo = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            
            // Shows the percent during the download and switches to "Launching..." and then
            // "Starting installer..." once the installer path is known.
            _progressText = new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = "0%",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#2196F3"))
            };
            
            // Empty until the first progress callback that can compute a speed, and cleared again
            // before the installer is launched.
            _speedText = new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Text = "",
                FontSize = 11,
                Opacity = 0.7,
                Foreground = new SolidColorBrush(Color.Parse("#757575"))
            };
            
            // Percent on the left in the star column, speed on the right in the Auto column.
            progressInfo.Children.Add(_progressText);
            progressInfo.Children.Add(_speedText);
            
            // Progress panel order: status line, bar, then the percent/speed row. The whole panel
            // is hidden until a download starts.
            _progressPanel.Children.Add(_statusText);
            // The gray border acts as the bar's track, and ClipToBounds clips the bar to that
            // track's bounds.
            _progressPanel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#E0E0E0")),
                CornerRadius = new CornerRadius(10),
                Height = 20,
                Child = _progressBar,
                ClipToBounds = true
            });
            // Added last so the percent and speed row sits under the bar.
            _progressPanel.Children.Add(progressInfo);
            
            // Buttons with enhanced styling
            _buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 12,
                Margin = new Avalonia.Thickness(0, 8, 0, 0)
            };
            
            // One button serves both cases. Its label here matches the branch LaterButton_Click
            // takes: exit for a mandatory update, remind later otherwise.
            _laterButton = new Avalonia.Controls.Button
            {
                Content = updateInfo.Mandatory ? "🚪 Exit Application" : "⏰ Remind Me Later",
                MinWidth = 170,
                Height = 46,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(10),
                FontSize = 13.5,
                FontWeight = FontWeight.Medium,
                Background = new SolidColorBrush(
                    isDark ? Color.Parse("#22272E") : Color.Parse("#F1F3F5")
                ),
                Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#E6EDF3") : Color.Parse("#495057")
                ),
                BorderBrush = new SolidColorBrush(
                    isDark ? Color.Parse("#444C56") : Color.Parse("#DEE2E6")
                ),
                BorderThickness = new Avalonia.Thickness(1.5),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            
            // Its content and background are changed during a download and replaced again by
            // ResetUI, which relabels it "Retry".
            _updateButton = new Avalonia.Controls.Button
            {
                Content = "⬇️ Download & Install",
                MinWidth = 190,
                Height = 46,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(10),
                FontSize = 14.5,
                FontWeight = FontWeight.Bold,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#667eea"), 0),
                        new GradientStop(Color.Parse("#764ba2"), 1)
                    }
                },
                Foreground = Brushes.White,
                BorderThickness = new Avalonia.Thickness(0),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            
            // Both handlers are attached once here. The click handler guards against re-entry by
            // disabling the buttons rather than detaching.
            _laterButton.Click += LaterButton_Click;
            _updateButton.Click += UpdateButton_Click;
            
            // The update button is wrapped in a Border only so it can carry a shadow.
            _buttonPanel.Children.Add(_laterButton);
            _buttonPanel.Children.Add(new Border
            {
                Child = _updateButton,
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    Blur = 15,
                    OffsetY = 4,
                    Color = Color.Parse("#40667eea")
                })
            });
            
            // Assemble main panel
            mainPanel.Children.Add(headerStack);
            // The notes container comes directly after the header.
            mainPanel.Children.Add(_notesContainer);
            
            // Adds the banner only for mandatory updates; otherwise the error panel follows the
            // notes directly.
            if (_mandatoryBanner != null)
            {
                mainPanel.Children.Add(_mandatoryBanner);
            }
            
            // Error, progress and button panels are always present in the tree and shown or hidden
            // through IsVisible.
            mainPanel.Children.Add(_errorPanel);
            mainPanel.Children.Add(_progressPanel);
            mainPanel.Children.Add(_buttonPanel);
            
            // The outer border's margin leaves room for its shadow inside the window background.
            _outerBorder.Child = mainPanel;
            Content = _outerBorder;
            
            // Auto-size window to fit content
            SizeToContent = SizeToContent.WidthAndHeight;
            // Sets the starting width alongside SizeToContent. The Opened handler later switches
            // sizing to Manual to fix whatever size results.
            Width = 560;
        
            // Subscribe to theme changes
            if (_themeService != null)
            {
                // Subscribing keeps this window referenced by the service. The Closed handler
                // below removes it again.
                _themeService.ThemeChanged += OnThemeChanged;
            }
         
            // Fade-in animation with delay to allow proper sizing
            Opacity = 0;
            // Waits 50 ms so the first layout pass can size the window, then locks the size. It
            // then fades in over 21 steps of 15 ms each, with Opacity going 0, 0.05, 0.10 … 1.0,
            // about 300 ms in total.
            Opened += async (_, _) =>
            {
                await Task.Delay(50);
                // After this, later changes in content, such as the progress panel appearing, no
                // longer resize the window.
                SizeToContent = SizeToContent.Manual; // Lock size after initial layout
                // Steps 0 through 20 inclusive give 21 opacity values, ending at exactly 1.0.
                for (int i = 0; i <= 20; i++)
                {
                    Opacity = i / 20.0;
                    await Task.Delay(15);
                }
            };
            
            // Prevent closing during download
            Closing += (_, e) =>
            {
                // True only between the start of UpdateButton_Click and its finally block, and
                // only if nothing has cancelled the token yet.
                if (_downloadCts != null && !_downloadCts.IsCancellationRequested)
                {
                    // A mandatory download blocks closing; an optional one is cancelled and the
                    // window is allowed to close.
                    if (_updateInfo.Mandatory)
                    {
                        // Setting Cancel keeps the window open, and the message tells the user why
                        // the close did nothing.
                        e.Cancel = true;
                        ShowError("Mandatory update is in progress. Please wait...");
                    }
                    else
                    {
                        // Cancels the token passed to DownloadUpdateAsync. The Closing event is
                        // not cancelled here, so the window still closes.
                        _downloadCts.Cancel();
                    }
                }
            };
            
            // Unsubscribe from theme changes
            Closed += (_, _) =>
            {
                // Detaches the theme handler so the service no longer keeps this closed window
                // alive or posts updates to it.
                if (_themeService != null)
                {
                    _themeService.ThemeChanged -= OnThemeChanged;
                }
            };
        }
        
        /// <summary>
        /// Set to true only by LaterButton_Click for an optional update. Closing the window any
        /// other way leaves it false.
        /// </summary>
        public bool RemindLaterRequested { get; private set; }
        
        /// <summary>
        /// Handle theme change to update all colors dynamically
        /// </summary>
        private void OnThemeChanged()
        {
            // Work is posted to the UI thread so the handler can be raised from any thread. Only
            // controls held in fields are recolored. The version line, note rows, separator, speed
            // text, banner, error border and update button keep the colors chosen at construction.
            Dispatcher.UIThread.Post(() =>
            {
                // Reads the mode again at the time the posted work runs, not at the time the event
                // was raised.
                bool isDark = _themeService?.IsDarkMode ?? false;
                
                // Update window background
                Background = new SolidColorBrush(
                    isDark ? Color.Parse("#0D1117") : Color.Parse("#FAFAFA")
                );
                
                // Update outer border
                _outerBorder.Background = new SolidColorBrush(
                    isDark ? Color.Parse("#1C2128") : Color.Parse("#FFFFFF")
                );
                // Same dark/light border pair as the constructor.
                _outerBorder.BorderBrush = new SolidColorBrush(
                    isDark ? Color.Parse("#2D333B") : Color.Parse("#E0E0E0")
                );
                
                // Update title text
                _titleText.Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#E6EDF3") : Color.Parse("#1a1a1a")
                );
                
                // Update notes container
                _notesContainer.Background = new SolidColorBrush(
                    isDark ? Color.Parse("#161B22") : Color.Parse("#F8F9FA")
                );
                // Recolors the container's border along with its background.
                _notesContainer.BorderBrush = new SolidColorBrush(
                    isDark ? Color.Parse("#2D333B") : Color.Parse("#DEE2E6")
                );
                // Only the heading is recolored; the individual note rows are not.
                _notesTitle.Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#E6EDF3") : Color.Parse("#2d3748")
                );
                
                // Update status text
                _statusText.Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#ADBAC7") : Color.Parse("#424242")
                );
                
                // Update error panel
                _errorPanel.Background = new SolidColorBrush(
                    isDark ? Color.Parse("#3D1F1F") : Color.Parse("#FFEBEE")
                );
                // Only the error text changes color here. The panel's border brush is fixed.
                _errorText.Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#FF8A80") : Color.Parse("#C62828")
                );
                
                // Update buttons
                _laterButton.Background = new SolidColorBrush(
                    isDark ? Color.Parse("#22272E") : Color.Parse("#F1F3F5")
                );
                // The later button's foreground and border pair; the update button's gradient is
                // theme-independent.
                _laterButton.Foreground = new SolidColorBrush(
                    isDark ? Color.Parse("#E6EDF3") : Color.Parse("#495057")
                );
                // Last of the later button's three theme-dependent brushes.
                _laterButton.BorderBrush = new SolidColorBrush(
                    isDark ? Color.Parse("#444C56") : Color.Parse("#DEE2E6")
                );
            });
        }
        
        /// <summary>
        /// async void, so errors are handled only by the try/catch below. Any path that ends the
        /// attempt, whether success, null path, failed launch or exception, goes through finally,
        /// which detaches the service events and clears _downloadCts. This is what lets a later
        /// Retry click subscribe again without handlers piling up.
        /// </summary>
        private async void UpdateButton_Click(object? sender, RoutedEventArgs e)
        {
            // Disabling both buttons stops a second download from starting and stops the later
            // button from firing mid-download. ResetUI is what re-enables them.
            _updateButton.IsEnabled = false;
            _laterButton.IsEnabled = false;
            // Hides any error from a previous attempt before starting again.
            _errorPanel.IsVisible = false;
            _progressPanel.IsVisible = true;
            
            // A new source for each attempt, because the finally block disposes the previous one.
            _downloadCts = new CancellationTokenSource();
            // Local time is used only for the elapsed interval in the speed display.
            _downloadStartTime = DateTime.Now;
            
            // Subscribed before the download starts so early progress and status reports reach the
            // UI. The matching unsubscriptions are in finally.
            UpdateService.Instance.DownloadProgressChanged += OnDownloadProgress;
            UpdateService.Instance.StatusChanged += OnStatusChanged;
            UpdateService.Instance.ErrorOccurred += OnError;
            
            try
            {
                // Update UI to downloading state
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // These UI changes are awaited so they are applied before the download call
                    // begins.
                    _statusText.Text = "🔄 Downloading update...";
                    _updateButton.Content = "⏳ Downloading...";
                    // A flat gray background marks the button as busy. ResetUI restores the
                    // gradient.
                    _updateButton.Background = new SolidColorBrush(Color.Parse("#94A3B8"));
                });
                
                // Download the installer
                var installerPath = await UpdateService.Instance.DownloadUpdateAsync(_downloadCts.Token);
                
                // A null path ends the attempt quietly: the UI is reset to the Retry state, and
                // this method shows no message of its own.
                if (installerPath == null)
                {
                    ResetUI();
                    return;
                }
                
                // Show finalizing message
                await Dispatcher.UIThread.InvokeAsync(() => 
                {
                    // Fills the bar and clears the speed, because no further progress is expected
                    // once the installer file exists.
                    _statusText.Text = "Launching installer...";
                    _progressBar.Value = 100;
                    _progressText.Text = "Launching...";
                    _speedText.Text = "";
                });
                
                // Show final UI state
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Hides the buttons so nothing can be clicked while the installer is being
                    // launched. ResetUI makes them visible again if launching fails.
                    _statusText.Text = "Launching installer...";
                    _progressText.Text = "Starting installer...";
                    _buttonPanel.IsVisible = false; // Hide buttons during transition
                });
                
                // Small delay to ensure UI updates are visible
                await Task.Delay(500);
                
                // Apply update and shutdown
                System.Action shutdownAction = () => 
                {
                    // Schedule shutdown on UI thread
                    Dispatcher.UIThread.Post(() => {
                        // The shutdown is posted to the UI thread, so the action can be invoked
                        // from any thread. Outside a classic desktop lifetime it does nothing.
                        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                        {
                            lifetime.Shutdown();
                        }
                    });
                };
                
                // ApplyUpdate receives the shutdown action and reports through its return value
                // whether the installer was launched.
                bool launched = UpdateService.Instance.ApplyUpdate(shutdownAction);
                
                if (!launched)
                {
                    // The newline puts the suggestion on its own line in the wrapping error text.
                    ShowError("Could not launch the installer.\nPlease try again or download the update manually.");
                    ResetUI();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled, for example by closing an optional-update
                // window during the download.
                ShowError("Download cancelled.");
                ResetUI();
            }
            catch (HttpRequestException httpEx)
            {
                // Network errors show the exception message followed by a connection hint,
                // separated by blank lines.
                ShowError($"Network Error:\n{httpEx.Message}\n\nPlease check your internet connection.");
                ResetUI();
            }
            catch (Exception ex)
            {
                // Any other exception is shown in the same panel, and the UI is reset so the user
                // can retry.
                ShowError($"Unexpected Error:\n{ex.Message}\n\nPlease contact support.");
                ResetUI();
            }
            finally
            {
                // Runs on every exit path, including the early returns, so this window never stays
                // subscribed to the singleton after an attempt.
                UpdateService.Instance.DownloadProgressChanged -= OnDownloadProgress;
                UpdateService.Instance.StatusChanged -= OnStatusChanged;
                UpdateService.Instance.ErrorOccurred -= OnError;
                
                // Disposing and then nulling makes the Closing handler and LaterButton_Click see
                // that no download is running.
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }
        
        /// <summary>
        /// progress is treated as a whole percent. The speed is the average since the click: the
        /// bytes implied by that percent divided by elapsed seconds.
        /// </summary>
        private void OnDownloadProgress(int progress)
        {
            // Posted to the UI thread so the service can report progress from any thread.
            Dispatcher.UIThread.Post(() =>
            {
                _progressBar.Value = progress;
                _progressText.Text = $"{progress}%";
                
                // Calculate download speed
                if (_downloadStartTime != DateTime.MinValue && _updateInfo.CurrentPlatformInfo?.FileSize > 0)
                {
                    // Example: FileSize 52428800 at progress 40 gives 20971520 bytes. After 10
                    // seconds that is 2097152 B/s, which is at least MB and so displays "2.0
                    // MB/s".
                    var elapsed = (DateTime.Now - _downloadStartTime).TotalSeconds;
                    if (elapsed > 0)
                    {
                        // The byte count is truncated to long, then divided by the double elapsed
                        // time, so bytesPerSecond is a double.
                        var bytesPerSecond = (long)(_updateInfo.CurrentPlatformInfo.FileSize * progress / 100.0) / elapsed;
                        
                        // Binary units: 1 MB is 1048576 bytes and 1 KB is 1024 bytes. Megabytes
                        // get one decimal place, while KB and B are shown as whole numbers.
                        const long MB = 1024 * 1024;
                        const long KB = 1024;

                        _speedText.Text = bytesPerSecond >= MB 
                            ? $"{bytesPerSecond / MB:F1} MB/s" 
                            : bytesPerSecond >= KB 
                                ? $"{bytesPerSecond / KB:F0} KB/s" 
                                : $"{bytesPerSecond:F0} B/s";
                    }
                }
            });
        }
        
        /// <summary>
        /// Shows the service's status text as-is, replacing whatever the click handler wrote.
        /// </summary>
        private void OnStatusChanged(string status)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _statusText.Text = status;
            });
        }
        
        /// <summary>
        /// Posts to the UI thread because ShowError touches controls directly.
        /// </summary>
        private void OnError(string error)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ShowError(error);
            });
        }
        
        /// <summary>
        /// Touches controls without dispatching, so callers must already be on the UI thread. The
        /// Closing handler and the click handler's catch blocks are; OnError posts first. A new
        /// message replaces the previous one.
        /// </summary>
        private void ShowError(string message)
        {
            _errorPanel.IsVisible = true;
            _errorText.Text = message;
            
            // Auto-scroll to show error
            _errorPanel.BringIntoView();
        }
        
        /// <summary>
        /// Posted rather than run inline, so the reset happens after anything already queued on the
        /// UI thread. That includes a ShowError posted just before it.
        /// </summary>
        private void ResetUI()
        {
            Dispatcher.UIThread.Post(() =>
            {
                _updateButton.IsEnabled = true;
                _updateButton.Content = "🔄 Retry";
                // Recreates the same gradient the update button had at construction, replacing the
                // gray busy background.
                _updateButton.Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#667eea"), 0),
                        new GradientStop(Color.Parse("#764ba2"), 1)
                    }
                };
                // For a mandatory update the later button stays disabled after a failure, so Retry
                // is the only way forward.
                _laterButton.IsEnabled = !_updateInfo.Mandatory;
                // Hiding the progress panel leaves its last values in place. The next attempt
                // shows them again until new progress arrives.
                _progressPanel.IsVisible = false;
                _buttonPanel.IsVisible = true;
            });
        }
        
        /// <summary>
        /// The null-conditional call covers the usual case where no download is running. During a
        /// download this button is disabled anyway.
        /// </summary>
        private void LaterButton_Click(object? sender, RoutedEventArgs e)
        {
            _downloadCts?.Cancel();
            
            if (_updateInfo.Mandatory)
            {
                // Mandatory update - must exit
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    // Shutdown ends the application rather than just closing this window, so
                    // RemindLaterRequested stays false.
                    lifetime.Shutdown();
                }
            }
            else
            {
                // Optional update - remind later
                RemindLaterRequested = true;
                // The flag is set before Close so it is already true when the window's closing and
                // closed events run.
                Close();
            }
        }
    }
}
