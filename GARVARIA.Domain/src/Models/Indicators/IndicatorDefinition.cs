namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Describes an indicator type: its names, whether it draws on the price chart, and its inputs,
/// styles and output series.
/// </summary>
public class IndicatorDefinition
{
    public string Type { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public bool IsOverlay { get; set; }
    public List<IndicatorInputDefinition> Inputs { get; set; } = new();
    public List<IndicatorStyleDefinition> Styles { get; set; } = new();
    public List<IndicatorOutputDefinition> Outputs { get; set; } = new();
}

/// <summary>
/// One calculation input; Name is the key the calculator reads from InputValues.
/// </summary>
public class IndicatorInputDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public IndicatorInputType Type { get; set; }
    public object DefaultValue { get; set; } = null!;
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public string EnumTypeName { get; set; } = string.Empty;
    public List<string> EnumValues { get; set; } = new();
    public int Order { get; set; }
}

/// <summary>
/// One drawing setting; Name is the key read from StyleValues.
/// </summary>
public class IndicatorStyleDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public IndicatorInputType Type { get; set; }
    public object DefaultValue { get; set; } = null!;
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public string EnumTypeName { get; set; } = string.Empty;
    public List<string> EnumValues { get; set; } = new();
    public int Order { get; set; }
}

/// <summary>
/// One output series; Name is the key the calculator writes into the instance's Series.
/// </summary>
public class IndicatorOutputDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Order { get; set; }
    public Dictionary<string, object?> DefaultStyles { get; set; } = new();
}
