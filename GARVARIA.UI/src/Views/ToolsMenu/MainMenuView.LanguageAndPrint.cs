// File: Bramevo/Views/ToolsMenu/MainMenuView.cs
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GARVARIA.UI.Chart;
using GARVARIA.UI.MessageWindow;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Views.ToolsMenu
{
    /// <summary>
    /// Tools 主菜单视图。
    /// 核心能力：
    /// 1. 图表保存与打印；
    /// 2. 多语言切换（≠硬编码 UI 文案）。
    /// </summary>
    public partial class MainMenuView : UserControl
    {
        /// <summary>
        /// 异步处理多语言菜单项切换确认，等待用户响应后再更新界面语言。
        /// 执行流程：1. 读取被点击菜单项 Tag 作为目标语言码；2. 弹出提示窗询问是否切换；3. 用户确认后清除旧语言标记并标记新项；4. 更新 LocalizationService 并回调 UpdateUITranslations 刷新 UI；5. 用户取消则不做任何操作。
        /// </summary>
        /// <param name="sender">触发事件的控件，预期为 MenuItem，其 Tag 存储语言码（如"zh-CN"）。</param>
        /// <param name="e">路由事件参数。</param>
        private async void OnLanguageMenuItemClick(object? sender, RoutedEventArgs e)
        {
            // Clicks are ignored unless the sender is a MenuItem whose Tag holds a string, so each
            // language item must carry its code in Tag; a code missing from SupportedLanguages is
            // shown raw in the dialog.
            if (sender is MenuItem clickedItem && clickedItem.Tag is string targetLangCode)
            {
                // 如果点击的是当前已选中的语言，不做任何操作
                if (targetLangCode == LocalizationService.Instance.CurrentLanguage)
                    return;

                // 获取目标语言的显示名称
                string newLanguageName = LocalizationService.SupportedLanguages.TryGetValue(targetLangCode, out var info)
                    ? info.displayName
                    : targetLangCode;

                // 显示语言切换确认对话框，等待用户选择
                bool userConfirmed = await ShowConfirmationScreenChangedLanguageAsync(targetLangCode, newLanguageName);
                if (!userConfirmed) return;  // 用户取消，不做任何操作

                // 用户确认后执行语言切换
                if (_selectedLanguageItem != null)
                    _selectedLanguageItem.Icon = null;

                // Clearing the previous item's icon first keeps the checkmark on one item at a
                // time, as long as _selectedLanguageItem points at the item last marked here.
                clickedItem.Icon = new TextBlock { Text = "✓", FontWeight = FontWeight.Bold };
                _selectedLanguageItem = clickedItem;

                // The language is set before the refresh is queued, so UpdateUITranslations sees
                // the new language when it runs.
                LocalizationService.Instance.SetLanguage(targetLangCode);
                // Post queues the refresh on the UI thread instead of running it inline, so it
                // runs after this handler returns.
                Dispatcher.UIThread.Post(UpdateUITranslations);
            }
        }

        #region 私有方法 — Chart 处理

        /// <summary>
        /// 将当前图表导出为 PNG，随后打开打印预览或触发系统打印。
        /// 执行流程：1. 查找图表控件；2. 导出 PNG 至临时路径；3. 预览则启动预览窗口，否则触发系统打印。
        /// </summary>
        /// <param name="preview">true 时启动打印预览窗口，false 时触发跨平台文件打印/分享。</param>
        private async System.Threading.Tasks.Task PreviewOrPrintChart(bool preview)
        {
            // The as cast turns a result that is not a StockChart into null, which is reported the
            // same way as a missing chart.
            var stockChart = TryGetActiveStockChart() as StockChart;
            if (stockChart == null)
            {
                await UltraErrorWindow.ShowAsync("Chart not found in visual tree!", "Not Found");
                return;
            }

            // A null or blank path means the export produced nothing, and the method returns
            // without showing a message of its own.
            var tempPath = ExportChartToTempPng(stockChart);
            if (string.IsNullOrWhiteSpace(tempPath)) return;
            _lastPrintTempPath = tempPath;

            if (preview)
            {
                await ShowPrintPreviewWindowAsync(tempPath);
                return;
            }

            PrintFileCrossPlatform(tempPath);
        }

        /// <summary>
        /// 弹出保存选择器，将当前图表保存至用户指定路径。
        /// useLastPath 为 true 且存在上一次保存路径时，跳过选择器直接覆写。
        /// 执行流程：1. 查找图表控件；2. 根据参数选择直接覆盖或弹出文件选择器；3. 从图表渲染位图并保存为 PNG。
        /// </summary>
        /// <param name="useLastPath">true 时优先复用上一次保存路径（若存在），否则强制弹出选择器。</param>
        private async System.Threading.Tasks.Task SaveChartToFileAsync(bool useLastPath)
        {
            // This method finds the chart through its view and the child named MainChart, and a
            // view without that child returns silently.
            var chartView = FindStockChartView();
            if (chartView == null)
            {
                await UltraErrorWindow.ShowAsync("Chart not found in visual tree!", "Not Found");
                return;
            }

            var stockChart = chartView.FindControl<StockChart>("MainChart");
            if (stockChart == null) return;

            string? filePath = null;
            // The path is only reused after an earlier save through the picker has set
            // _lastChartSavePath, so the first call with useLastPath true still opens the picker.
            if (useLastPath && !string.IsNullOrWhiteSpace(_lastChartSavePath))
            {
                filePath = _lastChartSavePath;
            }
            else
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // With no top level or storage provider there is no way to ask for a path, so the
                // save is dropped silently.
                if (topLevel?.StorageProvider == null) return;

                var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Chart As Image",
                    SuggestedFileName = "chart.png",
                    DefaultExtension = "png",
                    FileTypeChoices = new[] { new FilePickerFileType("PNG Image") { Patterns = new[] { "*.png" } } }
                });
                if (file == null) return;
                filePath = file.Path.LocalPath;
                // The path is stored before writing, so even if the write fails, this path is the
                // one reused next time.
                _lastChartSavePath = filePath;
            }

            try
            {
                // The bounds are truncated to whole pixels and raised to at least 200 by 150; for
                // example, a 120.7 by 90 layout, or a chart not yet laid out at 0 by 0, renders a
                // 200 by 150 bitmap.
                var width = Math.Max(200, (int)stockChart.Bounds.Width);
                var height = Math.Max(150, (int)stockChart.Bounds.Height);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
                bitmap.Render(stockChart);
                // FileMode.Create overwrites any existing file, which is how a reused path gets
                // replaced.
                using var fileStream = new FileStream(filePath, FileMode.Create);
                bitmap.Save(fileStream);
            }
            catch (Exception ex)
            {
                // Failures from directory creation, rendering or writing are shown to the user
                // instead of escaping this async task.
                await ShowMessageDialog("Save Error", $"Failed to save chart: {ex.Message}");
            }
        }

        #endregion
    }
}
