/*
 * Bundles a window with its new and previous state, for handlers of a window state change.
 */
using System;
using GARVARIA.UI.Controls;

namespace GARVARIA.UI.Services;

public class MdiWindowStateChangedEventArgs : EventArgs {
    /// <summary>
    /// The new state comes before the old state in the arguments.
    /// </summary>
    public MdiWindowStateChangedEventArgs(MdiWindow window, MdiWindowState newState, MdiWindowState oldState) {
        Window = window;
        NewState = newState;
        OldState = oldState;
    }

    public MdiWindow Window { get; }
    public MdiWindowState NewState { get; }
    public MdiWindowState OldState { get; }
}
