using System.Collections.Generic;
using Dock.Model.Controls;
using Dock.Model.Core;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Where a dockable sat in the main layout when it was last seen there: its owner, its index in the
/// owner, its proportion and the splitter next to it.
/// </summary>
public sealed class DockPosition
{
    public IDockable Dockable { get; init; } = null!;
    public IDock Owner { get; init; } = null!;
    public int Index { get; init; }
    public double Proportion { get; init; }
    public IDockable? AdjacentSplitter { get; init; }
}

/// <summary>
/// Remembers the position of every dockable with an id in the main layout, so a panel that was
/// floated, closed or re-docked elsewhere can be found and put back where it was. The main view
/// fills it once the dock layout is up.
/// </summary>
public sealed class DockPositionRegistry
{
    public static DockPositionRegistry Instance { get; } = new();

    private readonly Dictionary<string, DockPosition> _positions = new();

    private DockPositionRegistry()
    {
    }

    /// <summary>
    /// Records the position of every dockable with an id under <paramref name="layout"/>, replacing
    /// what was recorded for those ids before.
    /// </summary>
    public void InitializeFrom(IDockable layout)
    {
        Walk(layout);
    }

    public IDockable? GetDockable(string id) =>
        _positions.TryGetValue(id, out var position) ? position.Dockable : null;

    public DockPosition? GetLastKnownPosition(string id) =>
        _positions.TryGetValue(id, out var position) ? position : null;

    public bool HasPosition(string id) => _positions.ContainsKey(id);

    private void Walk(IDockable dockable)
    {
        if (!string.IsNullOrEmpty(dockable.Id) && dockable.Owner is IDock owner && owner.VisibleDockables != null)
        {
            var index = owner.VisibleDockables.IndexOf(dockable);
            // Only a splitter right before the dockable is its own: restoring puts it back there.
            IDockable? splitter = index > 0 && owner.VisibleDockables[index - 1] is IProportionalDockSplitter before
                ? before
                : null;

            _positions[dockable.Id] = new DockPosition
            {
                Dockable = dockable,
                Owner = owner,
                Index = index,
                Proportion = dockable.Proportion,
                AdjacentSplitter = splitter
            };
        }

        if (dockable is IDock dock && dock.VisibleDockables != null)
        {
            foreach (var child in dock.VisibleDockables)
                Walk(child);
        }
    }
}
