namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Kind of value an indicator input or style takes. Int and Bool are other names of Integer and
/// Boolean.
/// </summary>
public enum IndicatorInputType
{
    Integer,
    Int = Integer,
    Double,
    Number,
    Float,
    Decimal,
    Boolean,
    Bool = Boolean,
    Enum,
    MultipleChoice,
    Color,
    Source,
    IndicatorLevelList
}
