using System.Text.Json;
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using Xunit;
using Xunit.Abstractions;

namespace Tests.GARVARIAApplication;

public class Explore
{
    private readonly ITestOutputHelper _out;
    public Explore(ITestOutputHelper o) => _out = o;

    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static List<OHLCData> Wave(int count = 80) => Enumerable.Range(0, count).Select(i =>
    {
        var close = 100 + i * 0.1 + 5 * Math.Sin(i / 4.0);
        var open = close - Math.Cos(i / 3.0);
        return new OHLCData { Time = Start.AddMinutes(i), Open = open, Close = close,
            High = Math.Max(open, close) + 0.5 + (i % 5) * 0.2, Low = Math.Min(open, close) - 0.4 - (i % 3) * 0.3, Volume = 1000 + (i * 37) % 500 };
    }).ToList();

    [Theory]
    [InlineData(false, 70)]
    [InlineData(true, 70)]
    [InlineData(true, 10)]
    [InlineData(true, 20)]
    [InlineData(true, 30)]
    [InlineData(true, 45)]
    [InlineData(true, 79)]
    [InlineData(true, 80)]
    [InlineData(false, 30)]
    public void All(bool json, int cut)
    {
        var service = new IndicatorService(null);
        IndicatorBootstrapper.RegisterAllIndicators(service);
        var candles = Wave();
        var bad = new List<string>();
        foreach (var def in service.GetAllDefinitions().OrderBy(d => d.Type))
        {
            var calc = (IIndicatorCalculatorEnhanced)service.GetCalculator(def.Type)!;
            try
            {
                var fullInst = service.CreateInstance(def.Type);
                var full = calc.CalculateIncremental(candles, fullInst, null, out _);
                var inst = service.CreateInstance(def.Type);
                calc.CalculateIncremental(candles.Take(cut).ToList(), inst, null, out var st);
                if (json)
                    st.StateData = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(st.StateData))!;
                var can = calc.CanCalculateIncrementally(candles, st);
                var inc = calc.CalculateIncremental(candles, inst, st, out _);
                var diffs = full.Zip(inc).Select((p, i) => (p, i)).Where(x => !(x.p.First.Value is null && x.p.Second.Value is null) && (x.p.First.Value is null || x.p.Second.Value is null || Math.Abs(x.p.First.Value.Value - x.p.Second.Value.Value) > 1e-7)).ToList();
                var sdiff = fullInst.Series.Keys.Where(k => !inst.Series.ContainsKey(k) || fullInst.Series[k].Count != inst.Series[k].Count || fullInst.Series[k].Zip(inst.Series[k]).Any(p => (p.First.Value is null) != (p.Second.Value is null) || (p.First.Value is not null && Math.Abs(p.First.Value.Value - p.Second.Value!.Value) > 1e-7))).ToList();
                if (full.Count != inc.Count || diffs.Count > 0 || sdiff.Count > 0)
                    bad.Add($"{def.Type} can={can} count {full.Count}/{inc.Count} diffs={diffs.Count} first={(diffs.Count>0?diffs[0].i+":"+diffs[0].p.First.Value+"/"+diffs[0].p.Second.Value:"")} series=[{string.Join(",", sdiff)}]");
            }
            catch (Exception e) { bad.Add($"{def.Type} EX {e.GetType().Name}: {e.Message}"); }
        }
        foreach (var b in bad) _out.WriteLine(b);
        Assert.Empty(bad);
    }
}
