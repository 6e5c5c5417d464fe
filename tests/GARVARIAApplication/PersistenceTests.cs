/*
 * Round-trips each persistence service through disk: workspace and chart tabs per client,
 * indicator instances per key, the debounced indicator save, the symbol display list, the toolbar
 * layout and workspace templates. The static constructor points XDG_CONFIG_HOME at a fresh temp
 * folder before any test runs, so the services here write there. Random ids from NewId keep apart
 * tests that share that folder.
 */
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.Models.Toolbar;
using Xunit;

namespace Tests.GARVARIAApplication;

/// <summary>
/// The persistence services write under the user's application-data folder; the tests point it at
/// a folder of their own.
/// </summary>
public class PersistenceTests
{
    static PersistenceTests()
    {
        // A new Guid per run means no files are left over from earlier runs.
        var root = Path.Combine(Path.GetTempPath(), "garvaria-lower-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task Workspace_is_saved_and_loaded_back_per_client()
    {
        var client = NewId();
        var service = new WorkspacePersistenceService();
        service.SetClientId(client);
        await service.SaveWorkspaceAsync(new WorkspaceStateDto
        {
            ActiveTabId = "eurusd:1",
            Tabs = { new ChartTabStateDto { TabId = "eurusd:1", SymbolId = new SymbolId(7), SymbolName = "EURUSD", Timeframe = 60 } },
            MdiWindows = { new MdiWindowStateDto { ChartId = "w1", Width = 640, DisplayOrder = 2 } }
        });

        // A fresh instance with no client id set still reads back what was just saved. An instance
        // given another client id below gets null.
        var loaded = await new WorkspacePersistenceService().LoadWorkspaceAsync();
        Assert.NotNull(loaded);
        Assert.Equal("eurusd:1", loaded!.ActiveTabId);
        Assert.Equal(new SymbolId(7), loaded.Tabs.Single().SymbolId);
        Assert.Equal(60, loaded.Tabs.Single().Timeframe);
        Assert.Equal(640, loaded.MdiWindows.Single().Width);
        // The tab service reads the same saved tabs and exposes SymbolName as Symbol.
        Assert.Equal("EURUSD", (await new ChartTabPersistenceService().GetAllTabsAsync()).Single().Symbol);

        var other = new WorkspacePersistenceService();
        other.SetClientId(NewId());
        Assert.Null(await other.LoadWorkspaceAsync());
    }

    [Fact]
    public async Task Saved_indicator_settings_calculate_as_before_after_loading()
    {
        // No persistence service is passed in; the test saves through its own
        // IndicatorPersistenceService instead.
        var indicators = new IndicatorService(null);
        IndicatorBootstrapper.RegisterAllIndicators(indicators);
        // These are 40 hourly candles whose prices cycle with i % 7 and i % 5, so a 5-bar weighted
        // average is not flat.
        var candles = Enumerable.Range(0, 40).Select(i => new OHLCData
        {
            Time = new DateTime(2024, 1, 1).AddHours(i), Open = 10 + i % 7, High = 12 + i % 7, Low = 9 + i % 7, Close = 11 + i % 5, Volume = 50
        }).ToList();
        var instance = indicators.CreateInstance("MovingAverage", new Dictionary<string, object>
        {
            ["Length"] = 5,
            ["Method"] = "LWMA",
            ["Levels"] = new List<IndicatorLevel> { new() { Value = 3 } }
        });
        indicators.CalculateIndicator(instance, candles);

        var persistence = new IndicatorPersistenceService();
        var key = NewId();
        await persistence.SaveIndicatorsAsync(key, new List<IndicatorInstance> { instance });
        var loaded = persistence.LoadIndicators(key).Single();
        // Values are recalculated on the loaded copy, so equal output shows that Length, Method
        // and Levels survived the round trip.
        indicators.CalculateIndicator(loaded, candles);

        Assert.Equal(instance.Id, loaded.Id);
        Assert.Equal(instance.Values, loaded.Values);
        // The level with value 3 appears as its own series, named Level_3.
        Assert.Equal(instance.Series["Level_3"], loaded.Series["Level_3"]);

        persistence.DeleteIndicators(key);
        Assert.Empty(await persistence.LoadIndicatorsAsync(key));
    }

    [Fact]
    public async Task Save_coalescer_writes_the_last_request_once_and_a_forced_save_at_once()
    {
        var persistence = new IndicatorPersistenceService();
        var key = NewId();
        // Requests made within 100 ms of each other collapse into one write of the latest list.
        using var coalescer = new IndicatorSaveCoalescer(persistence, debounceMs: 100);

        coalescer.RequestSave(key, new List<IndicatorInstance> { new() { Type = "RSI" } });
        coalescer.RequestSave(key, new List<IndicatorInstance> { new() { Type = "MACD" }, new() { Type = "ADX" } });
        // Right after the two requests, nothing has been written yet.
        Assert.Empty(persistence.LoadIndicators(key));

        // Polls every 50 ms, for up to 5 s, until the debounced write shows up.
        for (var waited = 0; waited < 5000 && persistence.LoadIndicators(key).Count == 0; waited += 50)
            await Task.Delay(50);
        Assert.Equal(new[] { "MACD", "ADX" }, persistence.LoadIndicators(key).Select(i => i.Type));

        coalescer.RequestSave(key, new List<IndicatorInstance> { new() { Type = "ATR" } });
        // The forced save writes CCI at once. After 300 ms, well past the 100 ms debounce, the ATR
        // request made before it has not overwritten it.
        await coalescer.ForceSaveAsync(key, new List<IndicatorInstance> { new() { Type = "CCI" } });
        await Task.Delay(300);
        Assert.Equal("CCI", persistence.LoadIndicators(key).Single().Type);
    }

    [Fact]
    public async Task Symbol_list_keeps_one_entry_per_symbol_and_reloads()
    {
        var service = new SymbolDisplayListPersistenceService();
        service.SetClientId(NewId(), "Demo Server");
        var list = await service.LoadDisplayListAsync();

        // EURUSD is added on its own and then again in the bulk add, yet only one EURUSD entry is
        // kept. The order of the list follows first insertion.
        await service.AddSymbolAsync(new SymbolId(1), "EURUSD", list);
        await service.BulkAddSymbolsAsync(new[] { (new SymbolId(1), "EURUSD"), (new SymbolId(2), "GBPUSD"), (new SymbolId(3), "XAUUSD") }, list);
        await service.RemoveSymbolAsync(new SymbolId(2), list);

        var reloaded = await service.LoadDisplayListAsync();
        Assert.Equal(new[] { "EURUSD", "XAUUSD" }, reloaded.Symbols.Select(s => s.SymbolName));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact] // the default layout is the program's avares asset
    public async Task Toolbar_reset_returns_to_the_default_configuration()
    {
        var service = new ToolbarConfigurationService();
        var saved = new ToolbarConfiguration { Rows = { new ToolbarRowModel { Id = "main", Groups = { new ToolbarGroupModel { Id = "indicators" } } } } };

        // MarkAsChanged sets HasUnsavedChanges, which the save then clears.
        service.MarkAsChanged();
        await service.SaveConfigurationAsync(saved, "toolbar-config.json");
        Assert.False(service.HasUnsavedChanges);
        Assert.Equal("indicators", (await service.GetConfigurationAsync()).Rows.Single().Groups.Single().Id);

        await service.ResetToDefaultAsync("toolbar-config.json");
        // Reset replaces the saved single-row layout with the default layout, whose rows are row1
        // and row2.
        Assert.Equal(new[] { "row1", "row2" }, (await service.GetConfigurationAsync()).Rows.Select(r => r.Id));
    }

    [Fact]
    public async Task Template_of_the_saved_workspace_is_loaded_back_as_the_saved_state()
    {
        var workspace = new WorkspacePersistenceService();
        workspace.SetClientId(NewId());
        await workspace.SaveWorkspaceAsync(new WorkspaceStateDto { ActiveTabId = "first" });
        var templates = new WorkspaceTemplateService();
        var name = "Layout " + NewId();

        // The template captures the workspace as saved with "first". Saving "second" afterwards
        // does not change the template.
        var path = templates.SaveCurrentAsTemplate(name);
        await workspace.SaveWorkspaceAsync(new WorkspaceStateDto { ActiveTabId = "second" });
        Assert.Contains(templates.GetSavedTemplates(), t => t.Name == name && t.Path == path);

        // Loading a template writes it back as the saved workspace state.
        templates.LoadTemplateFromFile(path);
        Assert.Equal("first", (await workspace.LoadWorkspaceAsync())!.ActiveTabId);

        // Delete returns true for the existing template and false once it is gone. After that,
        // loading the same path throws FileNotFoundException.
        Assert.True(templates.DeleteTemplate(path));
        Assert.False(templates.DeleteTemplate(path));
        Assert.Throws<FileNotFoundException>(() => templates.LoadTemplateFromFile(path));
    }
}
