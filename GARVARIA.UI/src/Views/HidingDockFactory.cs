using System;
using System.Collections.Generic;
using System.Linq;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;

namespace GARVARIA.UI.Views
{
    /// <summary>
    /// Dock Factory, der Tools statt Schließen ausblendet
    /// Speichert den Zustand, um spätere Wiederherstellung zu ermöglichen
    /// </summary>
    public class HidingDockFactory : Dock.Model.Avalonia.Factory
    {
        /// <summary>
        /// These dictionaries are static, so they are shared by every factory instance. They are
        /// keyed by dockable id, and a later close of the same id overwrites the earlier entry.
        /// </summary>
        private static readonly Dictionary<string, IDock> _savedOwners = new();
        private static readonly Dictionary<string, int> _savedIndices = new();
        private static readonly Dictionary<string, IDockable?> _savedSplitters = new();
        private static readonly Dictionary<string, double> _savedProportions = new();
        
        /// <summary>
        /// Gespeicherter Zustand (Owner, Index, Splitter) pro Vorfahren-Dock,
        /// der beim Schließen wegkollabiert wurde. Wird in
        /// <see cref="EnsureAncestorVisible"/> zum Wiedereinhängen genutzt.
        /// </summary>
        private static readonly Dictionary<IDockable, DetachedAncestorState> _savedAncestorStates = new();
        
        /// <summary>
        /// Gibt den letzten Owner eines Tools nach Close wieder zurück
        /// </summary>
        public static bool TryGetSavedOwner(string id, out IDock? owner)
        {
            return _savedOwners.TryGetValue(id, out owner);
        }
        
        /// <summary>
        /// Gibt den gespeicherten Index eines Tools nach Close zurück
        /// </summary>
        public static bool TryGetSavedIndex(string id, out int index)
        {
            return _savedIndices.TryGetValue(id, out index);
        }
        
        public static bool TryGetSavedSplitter(string id, out IDockable? splitter)
        {
            return _savedSplitters.TryGetValue(id, out splitter);
        }
        
        public static bool TryGetSavedProportion(string id, out double proportion)
        {
            return _savedProportions.TryGetValue(id, out proportion);
        }
        
        /// <summary>
        /// Prüft ob ein gespeichertes oder erinnertes Platz für das Tool gibt
        /// </summary>
        public static bool HasSavedState(string id)
        {
            // Null or empty ids never have state, matching the checks in save and restore.
            if (string.IsNullOrEmpty(id))
                return false;
            // The registry counts as saved state too, since restore falls back to its last known
            // position.
            return _savedOwners.ContainsKey(id) || GARVARIA.UI.Helpers.DockPositionRegistry.Instance.HasPosition(id);
        }
        
        /// <summary>
        /// Löscht alle gespeicherten States (für Reset)
        /// </summary>
        public static void ClearSavedState()
        {
            _savedOwners.Clear();
            _savedIndices.Clear();
            _savedSplitters.Clear();
            _savedProportions.Clear();
            // Collapsed ancestors are cleared as well, otherwise a later restore could reinsert
            // docks into a layout that has been reset.
            _savedAncestorStates.Clear();
        }
        
        /// <summary>
        /// CloseDockable wird überschrieben um Tools statt zu schließen auszublenden
        /// Der Zustand bleibt erhalten für spätere Wiederherstellung
        /// </summary>
        public override void CloseDockable(IDockable? dockable)
        {
            // Tool-Dockables werden ausgeblendet statt geschlossen
            if (dockable is Tool tool)
            {
                if (tool.Owner is ToolDock toolDock)
                {
                    // A tool inside a ToolDock hides the whole ToolDock, and the state is saved
                    // under the ToolDock's id, not the tool's id.
                    SaveStateAndRemove(toolDock);
                    return;
                }
                HideDockable(dockable);
                return;
            }
            
            // Fallback: auch ToolDocks ausblenden
            if (dockable is ToolDock toolDockable)
            {
                SaveStateAndRemove(toolDockable);
                return;
            }
            
            // Alle anderen Dockables normal schließen
            base.CloseDockable(dockable);
        }
        
        /// <summary>
        /// Speichert die Position und entfernt den Dock aus der Parent-Liste
        /// </summary>
        private void SaveStateAndRemove(IDockable dockable)
        {
            // Hole die ID vom Dockable selbst
            string? id = dockable.Id;
            
            // Without an id there is no key to store the position under, so the dockable is only
            // hidden and cannot be restored later.
            if (string.IsNullOrEmpty(id))
            {
                HideDockable(dockable);
                return;
            }
            
            // Hole den Owner (IDock/ToolDock)
            if (dockable.Owner is IDock owner2 && owner2.VisibleDockables != null)
            {
                // Speichere den Owner und Index
                int index = owner2.VisibleDockables.IndexOf(dockable);
                if (index >= 0)
                {
                    _savedOwners[id] = owner2;
                    _savedIndices[id] = index;
                    
                    if (dockable is IDock dc)
                    {
                        // A proportion only exists on docks. For other dockables no proportion
                        // entry is written, and restore then leaves the proportion unchanged.
                        _savedProportions[id] = dc.Proportion;
                    }
                    
                    // Suche den vorangehenden Splitter und entferne ihn mit
                    if (index > 0 && owner2.VisibleDockables[index - 1] is Dock.Model.Avalonia.Controls.ProportionalDockSplitter splitter)
                    {
                        _savedSplitters[id] = splitter;
                        // The dock is removed before the splitter so that index - 1 still points
                        // at the splitter. In the other order the dock would shift down to index -
                        // 1 and the wrong entry would go.
                        owner2.VisibleDockables.RemoveAt(index);
                        // After the first removal the splitter is still at index - 1, because only
                        // entries after it shifted.
                        owner2.VisibleDockables.RemoveAt(index - 1);
                    }
                    else
                    {
                        // The null entry records that no splitter preceded the dockable, so
                        // restore inserts the dockable alone.
                        _savedSplitters[id] = null;
                        owner2.VisibleDockables.RemoveAt(index);
                    }

                    // War das der letzte Tool in einem leeren ToolDock bzw.
                    // in einem SplitterDock ohne echtes Tool mehr übrig?
                    // Sonst bleibt dieser Dock leer als eigener Spalte stehen
                    TryCollapseEmptyAncestor(owner2);
                    return;
                }
            }
            
            // Fallback: Nur ausblenden
            HideDockable(dockable);
        }
        
        /// <summary>
        /// Öffentliche Variante zum Wegkollabieren leerer Vorfahren-Docks
        /// </summary>
        public void CollapseEmptyAncestors(IDock dock)
        {
            TryCollapseEmptyAncestor(dock);
        }
        
        /// <summary>
        /// Entfernt einen Dock aus dem VisibleDockables seines Owners, wenn er
        /// keine echten Dockables (nur noch Splitter) mehr enthält, und prüft
        /// danach rekursiv dessen Owner-Dock.
        /// </summary>
        private void TryCollapseEmptyAncestor(IDock? dock)
        {
            if (dock is null)
                return;
            
            // Den Root-Dock selbst nie wegkollabieren
            if (dock is RootDock)
                return;
            // Direct children of the root are never collapsed, so the top-level layout always
            // keeps its containers.
            if (dock.Owner is RootDock)
                return;
            
            if (dock.VisibleDockables == null)
                return;
            
            // Hat der Dock noch irgendeinen echten Dockable drin?
            bool hasRealContent = false;
            foreach (var child in dock.VisibleDockables)
            {
                if (child is Dock.Model.Avalonia.Controls.ProportionalDockSplitter)
                    continue;
                hasRealContent = true;
                break;
            }
            
            // A dock holding only splitters, or nothing, counts as empty and gets removed. Any
            // other child keeps it in place.
            if (hasRealContent)
                return;
            
            // Leeren Reste-Splitter wegräumen- sonst bleibt eine leere
            // Dock-Zeile auch nach dem Entfernen des Docks oben im Fenster
            while (dock.VisibleDockables.Count > 0)
                dock.VisibleDockables.RemoveAt(0);
            
            // Aus dem Owner entfernen und die Position für die Wiederherstellung merken
            RemoveFromOwner(dock);
        }
        
        private void RemoveFromOwner(IDock dock)
        {
            if (dock.Owner is not IDock owner || owner.VisibleDockables == null)
                return;
            
            int idx = owner.VisibleDockables.IndexOf(dock);
            if (idx < 0)
                return;
            
            // Splitter direkt neben dem Dock mit-merken, sonst greift im
            // Layout derselbe Kollabier-Effekt, solange der Dock noch leer
            // im Parent steckt (nur die Überschrift bleibt sichtbar)
            if (idx > 0 && owner.VisibleDockables[idx - 1] is Dock.Model.Avalonia.Controls.ProportionalDockSplitter psp1)
            {
                _savedAncestorStates[dock] = new DetachedAncestorState
                {
                    Owner = owner,
                    Index = idx,
                    Splitter = psp1,
                    SplitterWasBefore = true
                };
                // The dock is removed first because it sits behind the splitter, so idx - 1 stays
                // valid for the second removal.
                owner.VisibleDockables.RemoveAt(idx);        // erst den Dock (hinten)
                owner.VisibleDockables.RemoveAt(idx - 1);    // dann den Splitter
            }
            else if (idx + 1 < owner.VisibleDockables.Count && owner.VisibleDockables[idx + 1] is Dock.Model.Avalonia.Controls.ProportionalDockSplitter psp2)
            {
                _savedAncestorStates[dock] = new DetachedAncestorState
                {
                    Owner = owner,
                    Index = idx,
                    Splitter = psp2,
                    SplitterWasBefore = false
                };
                // The splitter after the dock is removed first so that idx still points at the
                // dock. Removing the dock first would move the splitter down to idx.
                owner.VisibleDockables.RemoveAt(idx + 1);    // erst den Splitter
                owner.VisibleDockables.RemoveAt(idx);        // dann den Dock (vorne)
            }
            else
            {
                _savedAncestorStates[dock] = new DetachedAncestorState
                {
                    Owner = owner,
                    Index = idx,
                    Splitter = null
                };
                owner.VisibleDockables.RemoveAt(idx);
            }
            // Removing this dock may leave its owner with only splitters, so the check walks up
            // the tree until a non-empty dock or the root is reached.
            TryCollapseEmptyAncestor(owner);
        }
        
        /// <summary>
        /// Stellt einen Dock basierend auf gespeichertem State wieder her.
        /// Gibt true zurück, wenn ein gespeicherter Zustand gefunden und wiederhergestellt wurde,
        /// sonst false (damit der Aufrufer das Tool als neu anlegen kann, statt kaputt weiterzumachen).
        /// </summary>
        public static bool RestoreFromSavedState(string id, IDockable dockable)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            
            IDock? owner;
            IDockable? splitter = null;
            double proportion = 0;
            int indexFromRegistry = -1;
            bool usedRegistry = false;
            
            // Direkter State vom letzten CloseDockable
            if (!_savedOwners.TryGetValue(id, out owner) || owner == null || owner.VisibleDockables == null)
            {
                // Fallback: letzte bekannte Position (Owner/Index/Proportion/
                // Adjacent-Splitter) aus der Registry
                var lastKnown = GARVARIA.UI.Helpers.DockPositionRegistry.Instance.GetLastKnownPosition(id);
                if (lastKnown?.Owner?.VisibleDockables == null)
                    return false;
                owner = lastKnown.Owner;
                splitter = lastKnown.AdjacentSplitter;
                proportion = lastKnown.Proportion;
                indexFromRegistry = lastKnown.Index;
                usedRegistry = true;
            }

            // Ist der Owner selbst noch sichtbar eingehängt? Sonst seine Vorfahren
            // wieder einhängen, sonst wird das Tool nie angezeigt
            if (owner is not null && !EnsureAncestorVisible(owner))
                return false;
            
            // Tool bereits vorhanden in seinem Owner?
            if (owner.VisibleDockables.Contains(dockable))
            {
                // Proportion gespeichert?
                if (_savedProportions.TryGetValue(id, out var savedProportion) && savedProportion > 0)
                {
                    if (dockable is IDock dock)
                        dock.Proportion = savedProportion;
                }
                return true;
            }
            
            // Registry values take priority when the registry was used, because the close-time
            // dictionaries have no entry for this id in that case.
            if (usedRegistry)
            {
                if (proportion > 0)
                {
                    if (dockable is IDock dock)
                        dock.Proportion = proportion;
                }
            }
            else if (_savedProportions.TryGetValue(id, out var savedProportion) && savedProportion > 0)
            {
                if (dockable is IDock dock)
                    dock.Proportion = savedProportion;
            }
            
            // Position wiederherstellen
            int index;
            if (usedRegistry)
            {
                // Registry indices can be stale once siblings have gone. With 2 entries left, a
                // remembered index of 5 becomes 2, which appends at the end.
                // A splitter that left with the dockable comes back in front of it, so it counts
                // toward the room the remembered index may take.
                int room = owner.VisibleDockables.Count
                           + (splitter != null && !owner.VisibleDockables.Contains(splitter) ? 1 : 0);
                index = Math.Min(indexFromRegistry, room);
            }
            else
            {
                // Without a saved index the dockable is appended at the end.
                index = _savedIndices.TryGetValue(id, out var i) ? i : owner.VisibleDockables.Count;
            }
            
            // Passenden Splitter wiederherstellen
            if (usedRegistry)
            {
                // splitter bereits gesetzt
            }
            else if (_savedSplitters.TryGetValue(id, out var s))
            {
                splitter = s;
            }
            
            if (splitter != null)
            {
                // Erst den Splitter zurück (davor, falls einer davor war)
                int splitterIndex = Math.Min(index - 1, owner.VisibleDockables.Count);
                if (splitterIndex < 0) splitterIndex = 0;
                // The splitter is only added if it is not already back in the list, so it never
                // appears twice.
                if (!owner.VisibleDockables.Contains(splitter))
                    owner.VisibleDockables.Insert(splitterIndex, splitter);
                
                // Dann den Dockable (danach eingefügt)
                int dockableIndex = Math.Min(splitterIndex + 1, owner.VisibleDockables.Count);
                owner.VisibleDockables.Insert(dockableIndex, dockable);
            }
            else
            {
                // Kein Splitter: einfach an die richtige Position
                int insertIndex = Math.Min(index, owner.VisibleDockables.Count);
                owner.VisibleDockables.Insert(insertIndex, dockable);
            }
            
            return true;
        }
        
        /// <summary>
        /// Stellt sicher, dass <paramref name="dockable"/> und alle seine Vorfahren
        /// eingehängt sind (rekursiv nach oben, bis ein Root-Dock gefunden wird).
        /// Ein zuvor über <see cref="TryCollapseEmptyAncestor"/> entfernter Dock wird per
        /// <see cref="_savedAncestorStates"/> wieder an seiner ursprünglichen Stelle eingeordnet.
        /// </summary>
        public static bool EnsureAncestorVisible(IDockable? dockable)
        {
            if (dockable.Owner is not IDock owner || owner.VisibleDockables == null)
                return false;
            
            if (owner.VisibleDockables.Contains(dockable))
            {
                // The root ends the recursion, because everything below a contained chain up to
                // the root is visible.
                if (owner is IRootDock)
                    return true;
                if (owner is IDockable od)
                    return EnsureAncestorVisible(od);
                return true;
            }

            // Parents are made visible first, top-down, so this dock is always inserted into an
            // owner that is already attached.
            if (owner is IDockable ownerDockable && !EnsureAncestorVisible(ownerDockable))
                return false;

            if (!_savedAncestorStates.TryGetValue(dockable, out var saved))
            {
                // Kein gemerkter Kontext → ans Ende des Owner-Docks hängen, damit ein
                // (rekursiv von oben her) sichtbar gemachter Knoten nie ganz verschwindet
                owner.VisibleDockables.Add(dockable);
                return true;
            }

            var parentDock = saved.Owner;
            if (parentDock.VisibleDockables == null)
                return false;

            // The saved index is clamped to the current count, because siblings may have been
            // removed since the dock was collapsed.
            int idx = Math.Min(saved.Index, parentDock.VisibleDockables.Count);
            if (saved.Splitter != null && !parentDock.VisibleDockables.Contains(saved.Splitter))
            {
                if (saved.SplitterWasBefore)
                {
                    // The splitter was in front, so it takes the old position and the dock goes
                    // right after it.
                    idx = Math.Min(saved.Index - 1, parentDock.VisibleDockables.Count);
                    parentDock.VisibleDockables.Insert(idx, saved.Splitter);
                    idx = Math.Min(idx + 1, parentDock.VisibleDockables.Count);
                    parentDock.VisibleDockables.Insert(idx, dockable);
                }
                else
                {
                    // The splitter was after the dock, so the dock is inserted first and the
                    // splitter follows at idx + 1.
                    parentDock.VisibleDockables.Insert(idx, dockable);
                    int si = Math.Min(idx + 1, parentDock.VisibleDockables.Count);
                    parentDock.VisibleDockables.Insert(si, saved.Splitter);
                }
            }
            else
            {
                parentDock.VisibleDockables.Insert(idx, dockable);
            }
            return true;
        }

        /// <summary>
        /// A dockable shown again brings back the proportion it had when it was hidden, while the
        /// panels beside it kept the room they filled meanwhile. At each level up to the root they
        /// are scaled to share what it leaves, so it comes back at its own share and not at
        /// p/(1+p) of the room, less after each hide and show.
        /// </summary>
        public static void ShareOwnerWith(IDockable dockable)
        {
            while (dockable.Owner is IDock owner && owner.VisibleDockables != null && owner.VisibleDockables.Contains(dockable))
            {
                var others = owner.VisibleDockables.Where(d => d != dockable && d is not Dock.Model.Avalonia.Controls.ProportionalDockSplitter && !double.IsNaN(d.Proportion)).ToList();
                double rest = others.Sum(d => d.Proportion);
                // One hidden while it stood alone had the whole room; beside others it takes an
                // even share of it.
                if (dockable.Proportion >= 1 && others.Count > 0)
                    dockable.Proportion = 1.0 / (others.Count + 1);
                if (dockable.Proportion > 0 && dockable.Proportion < 1 && rest > 0)
                {
                    foreach (var other in others)
                        other.Proportion *= (1 - dockable.Proportion) / rest;
                }
                dockable = owner;
            }
        }

        /// <summary>
        /// Holds what a collapsed ancestor needs to be put back: its owner, its position, the
        /// adjacent splitter, and which side that splitter was on.
        /// </summary>
        private sealed class DetachedAncestorState
        {
            public IDock Owner = null!;
            public int Index;
            public IDockable? Splitter;
            public bool SplitterWasBefore;
        }
    }
}
