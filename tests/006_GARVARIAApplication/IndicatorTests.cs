using System.Text.Json;
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using Xunit;

namespace Tests.GARVARIAApplication;

public class IndicatorTests
{
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static List<OHLCData> Candles(params double[] closes) => closes.Select((c, i) => new OHLCData
    {
        Time = Start.AddMinutes(i), Open = c, High = c + 1, Low = c - 1, Close = c, Volume = 100 + i
    }).ToList();

    /// <summary>
    /// 80 candles of a rising wave with uneven ranges and volumes.
    /// </summary>
    private static List<OHLCData> Wave(int count = 80) => Enumerable.Range(0, count).Select(i =>
    {
        var close = 100 + i * 0.1 + 5 * Math.Sin(i / 4.0);
        var open = close - Math.Cos(i / 3.0);
        return new OHLCData
        {
            Time = Start.AddMinutes(i),
            Open = open,
            Close = close,
            High = Math.Max(open, close) + 0.5 + (i % 5) * 0.2,
            Low = Math.Min(open, close) - 0.4 - (i % 3) * 0.3,
            Volume = 1000 + (i * 37) % 500
        };
    }).ToList();

    private static IndicatorService Registered()
    {
        var service = new IndicatorService(null);
        IndicatorBootstrapper.RegisterAllIndicators(service);
        return service;
    }

    private static void AssertSeries(double?[] expected, List<(DateTime Time, double? Value)> actual)
    {
        Assert.Equal(expected.Length, actual.Count);
        for (var i = 0; i < expected.Length; i++)
        {
            if (expected[i] is null) Assert.Null(actual[i].Value);
            else Assert.Equal(expected[i]!.Value, actual[i].Value!.Value, 9);
        }
    }

    [Fact]
    public void Bootstrapper_registers_every_calculator_with_its_definition()
    {
        var service = Registered();
        var types = service.GetAllDefinitions().Select(d => d.Type).ToList();

        Assert.Equal(81, types.Count);
        Assert.All(types, t => Assert.NotNull(service.GetCalculator(t)));
        Assert.Contains("MovingAverage", types);
        Assert.Contains("RSI", types);
    }

    [Fact]
    public void Simple_moving_average_matches_hand_figures()
    {
        var service = Registered();
        var instance = service.CreateInstance("MovingAverage", new Dictionary<string, object> { ["Length"] = 3 });

        service.CalculateIndicator(instance, Candles(1, 2, 3, 4, 6));

        AssertSeries(new double?[] { null, null, 2, 3, 13.0 / 3 }, instance.Values);
    }
}
