using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Services;

/// <summary>
/// Registry of indicator definitions and their calculators; creates instances with the defaults of
/// their definition and calculates them from candles.
/// </summary>
public class IndicatorService
{
    private readonly Dictionary<string, (IndicatorDefinition Definition, IIndicatorCalculator Calculator)> _indicators = new();
    private readonly object _lock = new();

    public IndicatorService(IndicatorPersistenceService? persistenceService)
    {
        PersistenceService = persistenceService;
    }

    public IndicatorPersistenceService? PersistenceService { get; }

    /// <summary>
    /// Registering a type again replaces the earlier definition and calculator.
    /// </summary>
    public void RegisterIndicator(IndicatorDefinition definition, IIndicatorCalculator calculator)
    {
        lock (_lock)
        {
            _indicators[definition.Type] = (definition, calculator);
        }
    }

    public IEnumerable<IndicatorDefinition> GetAllDefinitions()
    {
        lock (_lock)
        {
            return _indicators.Values.Select(i => i.Definition).ToList();
        }
    }

    public IndicatorDefinition? GetDefinition(string type)
    {
        lock (_lock)
        {
            return _indicators.TryGetValue(type, out var entry) ? entry.Definition : null;
        }
    }

    public IIndicatorCalculator? GetCalculator(string type)
    {
        lock (_lock)
        {
            return _indicators.TryGetValue(type, out var entry) ? entry.Calculator : null;
        }
    }

    /// <summary>
    /// A new instance with each input and style at its definition's default; the given input
    /// values replace those defaults.
    /// </summary>
    public IndicatorInstance CreateInstance(string type, Dictionary<string, object>? inputValues = null)
    {
        var definition = GetDefinition(type);
        var instance = new IndicatorInstance
        {
            Type = type,
            DisplayName = definition?.DisplayName ?? type
        };

        if (definition != null)
        {
            // A list default (levels) is copied, so editing one instance leaves the definition as it is.
            foreach (var input in definition.Inputs.Where(i => i.DefaultValue != null))
                instance.InputValues[input.Name] = input.DefaultValue is List<IndicatorLevel> levels ? levels.ToList() : input.DefaultValue;
            foreach (var style in definition.Styles.Where(s => s.DefaultValue != null))
                instance.StyleValues[style.Name] = style.DefaultValue;
        }

        if (inputValues != null)
        {
            foreach (var (name, value) in inputValues)
                instance.InputValues[name] = value;
        }

        return instance;
    }

    /// <summary>
    /// Full calculation: the calculator's result becomes the instance's Values, and the calculator
    /// fills its named Series. The state of an earlier run is dropped first, since the candles may
    /// be another symbol's or period's. A type with no calculator leaves the instance as it is.
    /// </summary>
    public void CalculateIndicator(IndicatorInstance instance, List<OHLCData> candles)
    {
        var calculator = GetCalculator(instance.Type);
        if (calculator == null) return;

        instance.CalculationState = null;
        instance.Values = calculator.Calculate(candles, instance);
    }
}
