using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Svg.Skia;
using ScottPlot;
using ScottPlot.Plottables;
using BriveTra.Core;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Infrastructure.Rendering
{
    public partial class ScottPlotIndicatorRenderer : IIndicatorRenderer
    {
        private readonly Dictionary<Guid, List<IndicatorPoint>> _indicatorPoints = new();
        private readonly Dictionary<Guid, AxisLimits> _oscillatorAxisLimits = new();
        private readonly OscillatorLayoutManager _oscillatorLayout = new();
        private readonly Dictionary<Guid, List<IPlottable>> _renderedPlottables = new();
        /// <summary>
        /// Draws the Gator Oscillator as two bar histograms on the right axis, keeping the axis
        /// range the user set across redraws.
        /// </summary>
        private void RenderGatorOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
        {
            // A view-only update changes nothing in the data, so the pane keeps its own axes and
            // no plottable is rebuilt.
            if (reason == RenderReason.ViewUpdate)
                return; // Le panel se gère lui-même

            // Sauvegarder les limites utilisateur avant Clear pour vérifier si on doit restaurer
            AxisLimits? userAxisLimits = null;
            // Current plot limits only count as a user choice if this instance has already drawn
            // something; on a first render they are just the plot's defaults.
            if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
            {
                userAxisLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            }
            
            // Vérifier aussi si on a des limites préservées depuis le pane d'oscillateur
            AxisLimits? preservedLimits = null;
            // The pane lookup may be unset or may return null; either case skips straight to the
            // other sources of limits.
            var pane = _getOscillatorPane?.Invoke(instance.Id);
            if (pane != null)
            {
                try
                {
                    // Utiliser la méthode GetUserAxisLimits du pane via reflection
                    var getUserLimitsMethod = pane.GetType().GetMethod("GetUserAxisLimits");
                        if (getUserLimitsMethod != null)
                        {
                            // The `as` cast yields null if the method returns anything other than
                            // AxisLimits, so a mismatched signature falls through to the next
                            // source.
                            preservedLimits = getUserLimitsMethod.Invoke(pane, null) as AxisLimits?;
                        }
                    }
                catch
                {
                    // Ignorer si la méthode n'existe pas ou échoue
                }
            }
            
            // Prioriser les limites préservées du pane, sinon utiliser les limites utilisateur sauvegardées
            AxisLimits? limitsToRestore = preservedLimits ?? userAxisLimits;
            
            // Fallback sur le dictionnaire
            if (limitsToRestore == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
            {
                // The last limits stored for this instance are used only when neither the pane nor
                // the current plot gave any.
                limitsToRestore = _oscillatorAxisLimits[instance.Id];
            }

            // Nettoyer les plots existants
            plot.Clear();
            // The list is cleared in place rather than replaced so every holder of this instance's
            // list sees the same contents.
            if (_renderedPlottables.TryGetValue(instance.Id, out var list))
                list.Clear();
            else
                _renderedPlottables[instance.Id] = new List<IPlottable>();

            // Cacher la légende
            plot.Legend.IsVisible = false;

            // Récupérer les couleurs
            var positiveColor = instance.StyleValues.GetValueOrDefault("PositiveColor", "Green")?.ToString() ?? "Green";
            var negativeColor = instance.StyleValues.GetValueOrDefault("NegativeColor", "Red")?.ToString() ?? "Red";
            var posColor = ParseColor(positiveColor);
            var negColor = ParseColor(negativeColor);

            // Rendre les histogrammes Upper (verts/rouges)
            if (instance.Series.ContainsKey("Upper"))
            {
                var upperPoints = instance.Series["Upper"];
                var bars = new List<Bar>();

                // Bars are placed by series index, not by time, so a skipped empty or NaN point
                // leaves a gap at its index.
                for (int i = 0; i < upperPoints.Count; i++)
                {
                    var (time, value) = upperPoints[i];
                    if (value.HasValue && !double.IsNaN(value.Value))
                    {
                        // Vérifier la direction pour la couleur (histogramme précédent)
                        bool isGreen = true;
                        if (i > 0)
                        {
                            var prevValue = upperPoints[i - 1].Value;
                            // A bar is positive only when it rises strictly above the previous
                            // value; 3 after 2 is positive, 2 after 2 is negative. A null previous
                            // value becomes NaN and always compares false, so the bar takes the
                            // negative color.
                            isGreen = value.Value > prevValue.GetValueOrDefault(double.NaN);
                        }

                        var barColor = isGreen ? posColor : negColor;
                        bars.Add(new Bar
                        {
                            Position = i,
                            Value = value.Value,
                            FillColor = barColor.WithAlpha(0.8),
                            LineWidth = 0
                        });
                    }
                }

                var upperBars = plot.Add.Bars(bars);
                // Every plottable goes on the right axis because the left axis is hidden at the
                // end of the method.
                upperBars.Axes.YAxis = plot.Axes.Right; // Forcer l'utilisation de l'axe droit
                _renderedPlottables[instance.Id].Add(upperBars);
            }

            // Rendre les histogrammes Lower (verts/rouges)
            if (instance.Series.ContainsKey("Lower"))
            {
                var lowerPoints = instance.Series["Lower"];
                var bars = new List<Bar>();

                for (int i = 0; i < lowerPoints.Count; i++)
                {
                    var (time, value) = lowerPoints[i];
                    if (value.HasValue && !double.IsNaN(value.Value))
                    {
                        // Vérifier la direction pour la couleur (histogramme précédent)
                        bool isGreen = true;
                        if (i > 0)
                        {
                            var absValue = Math.Abs(value.Value);
                            // The lower series is compared by magnitude, so -3 after -2 counts as
                            // growing and is positive. A null previous value becomes NaN and gives
                            // the negative color.
                            var prevValue = Math.Abs(lowerPoints[i - 1].Value.GetValueOrDefault(double.NaN));
                            isGreen = absValue > prevValue;
                        }

                        var barColor = isGreen ? posColor : negColor;
                        bars.Add(new Bar
                        {
                            Position = i,
                            Value = value.Value,
                            FillColor = barColor.WithAlpha(0.8),
                            LineWidth = 0
                        });
                    }
                }

                var lowerBars = plot.Add.Bars(bars);
                lowerBars.Axes.YAxis = plot.Axes.Right; // Forcer l'utilisation de l'axe droit
                _renderedPlottables[instance.Id].Add(lowerBars);
            }

            // Ajouter la ligne zéro
            var zeroLine = plot.Add.HorizontalLine(0, 2);
            zeroLine.LineColor = Colors.Gray.WithAlpha(0.5);
            zeroLine.LineWidth = 1;
            zeroLine.LinePattern = LinePattern.Dotted;
            zeroLine.Axes.YAxis = plot.Axes.Right; // Forcer l'utilisation de l'axe droit
            _renderedPlottables[instance.Id].Add(zeroLine);

            // Restaurer les limites utilisateur si elles ont été préservées
            if (limitsToRestore.HasValue)
            {
                // Limits are applied after all plottables are added, so adding them cannot shift
                // the range. They are also stored so a later render can fall back to them.
                plot.Axes.SetLimits(limitsToRestore.Value, plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limitsToRestore.Value;
                
                // Restaurer aussi dans le pane si disponible
                try
                {
                    // The pane is told the same range through reflection; a pane without
                    // SetAxisLimits is skipped silently.
                    pane?.GetType().GetMethod("SetAxisLimits")?.Invoke(pane, new object[] { limitsToRestore.Value });
                }
                catch
                {
                    // Ignorer si la méthode n'existe pas ou échoue
                }
            }
            else
            {
                // Première fois : faire l'autoscale
                plot.Axes.AutoScale();
                // The auto-scaled range is stored at once, so the next render keeps it rather than
                // scaling again.
                _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            }

            // Cacher explicitement l'axe gauche pour indiquer qu'on utilise seulement l'axe droit
            plot.Axes.Left.IsVisible = false;
        }

        /// <summary>
        /// Rendu spécifique pour Market Facilitation Index comme oscillateur avec histogrammes
        /// </summary>
        private void RenderMarketFacilitationIndexOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
        {
            // Draws the Market Facilitation Index as single-color bars, keeping the axis range the
            // user set. It uses the same limit priority as the Gator: pane, then current plot,
            // then stored limits.
            if (reason == RenderReason.ViewUpdate)
                return; // Le panel se gère lui-même

            // Sauvegarder les limites utilisateur avant Clear pour vérifier si on doit restaurer
            AxisLimits? userAxisLimits = null;
            // Current plot limits only count as a user choice if this instance has already drawn
            // something.
            if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
            {
                userAxisLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            }
            
            // Vérifier aussi si on a des limites préservées depuis le pane d'oscillateur
            AxisLimits? preservedLimits = null;
            var pane = _getOscillatorPane?.Invoke(instance.Id);
            if (pane != null)
            {
                try
                {
                    // Utiliser la méthode GetUserAxisLimits du pane via reflection
                    var getUserLimitsMethod = pane.GetType().GetMethod("GetUserAxisLimits");
                        if (getUserLimitsMethod != null)
                        {
                            // A return value that is not AxisLimits gives null and falls through
                            // to the next source.
                            preservedLimits = getUserLimitsMethod.Invoke(pane, null) as AxisLimits?;
                        }
                    }
                catch
                {
                    // Ignorer si la méthode n'existe pas ou échoue
                }
            }
            
            // Prioriser les limites préservées du pane, sinon utiliser les limites utilisateur sauvegardées
            AxisLimits? limitsToRestore = preservedLimits ?? userAxisLimits;
            
            // Fallback sur le dictionnaire
            if (limitsToRestore == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
            {
                limitsToRestore = _oscillatorAxisLimits[instance.Id];
            }

            // Nettoyer les plots existants
            plot.Clear();
            if (_renderedPlottables.TryGetValue(instance.Id, out var list))
                list.Clear();
            else
                _renderedPlottables[instance.Id] = new List<IPlottable>();

            // Cacher la légende
            plot.Legend.IsVisible = false;

            // Rendre les histogrammes Market Facilitation Index
            var mfiColor = instance.StyleValues.GetValueOrDefault("MFIColor", "DodgerBlue")?.ToString() ?? "DodgerBlue";
            var color = ParseColor(mfiColor);

            if (instance.Series.ContainsKey("MFI"))
            {
                var mfiPoints = instance.Series["MFI"];
                var bars = new List<Bar>();

                // Bars are placed by series index; points that are null or NaN leave a gap at
                // their index.
                for (int i = 0; i < mfiPoints.Count; i++)
                {
                    var (time, value) = mfiPoints[i];
                    if (value.HasValue && !double.IsNaN(value.Value))
                    {
                        bars.Add(new Bar
                        {
                            Position = i,
                            Value = value.Value,
                            FillColor = color.WithAlpha(0.7),
                            LineWidth = 0
                        });
                    }
                }

                var mfiBars = plot.Add.Bars(bars);
                mfiBars.Axes.YAxis = plot.Axes.Right; // Forcer l'utilisation de l'axe droit
                _renderedPlottables[instance.Id].Add(mfiBars);
            }

            // Restaurer les limites utilisateur si elles ont été préservées
            if (limitsToRestore.HasValue)
            {
                // Limits are applied after the bars are added, so adding them cannot shift the
                // range.
                plot.Axes.SetLimits(limitsToRestore.Value, plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limitsToRestore.Value;
                
                // Restaurer aussi dans le pane si disponible
                try
                {
                    pane?.GetType().GetMethod("SetAxisLimits")?.Invoke(pane, new object[] { limitsToRestore.Value });
                }
                catch
                {
                    // Ignorer si la méthode n'existe pas ou échoue
                }
            }
            else
            {
                // Première fois : faire l'autoscale
                plot.Axes.AutoScale();
                // The auto-scaled range is stored so that later renders keep it.
                _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            }

            // Cacher explicitement l'axe gauche pour indiquer qu'on utilise seulement l'axe droit
            plot.Axes.Left.IsVisible = false;
        }
    }
}
