/*
 * Tests the indicator settings view model against an IndicatorService with every indicator
 * registered. A MovingAverage instance is edited through the view model: Length is set and one
 * level is added, then Save and Reset are checked. The expected values follow the shown asserts.
 */
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.UI.ViewModels;
using Xunit;

namespace Tests.GARVARIAUI;

public class IndicatorSettingsTests
{
    [Fact]
    public void Save_writes_the_edited_settings_into_the_instance_and_reset_restores_the_defaults()
    {
        var service = new IndicatorService(null);
        IndicatorBootstrapper.RegisterAllIndicators(service);
        var instance = service.CreateInstance("MovingAverage");
        var settings = new IndicatorSettingsViewModel();
        settings.Initialize(instance, service.GetDefinition("MovingAverage")!);
        IndicatorInstance? saved = null;
        settings.OnSaveRequested += i => saved = i;

        settings.Inputs.Single(i => i.Definition.Name == "Length").NumericValue = 50;
        settings.AddLevelCommand.Execute(null);
        settings.SaveCommand.Execute(null);

        Assert.Same(instance, saved);
        Assert.Equal(50, instance.InputValues["Length"]);
        // AddLevelCommand is expected to store exactly one level, with value 10, under the
        // "Levels" input as a List<IndicatorLevel>.
        Assert.Equal(10, Assert.Single((List<IndicatorLevel>)instance.InputValues["Levels"]).Value);

        // Reset acts on the view model's inputs. The instance keeps the saved values until the
        // next save.
        settings.ResetToDefaultsCommand.Execute(null);
        Assert.Equal(20, settings.Inputs.Single(i => i.Definition.Name == "Length").CurrentValue);
        Assert.False(settings.HasLevels);
    }
}
