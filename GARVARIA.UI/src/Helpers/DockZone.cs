namespace GARVARIA.UI.Helpers;

public enum DockZone
{
    /// <summary>
    /// None is the default and means no drop target is under the pointer.
    /// </summary>
    None,
    MarketWatchDock,
    NavigatorBottomDock,
    BottomPane,
    MdiDock,

    // MarketWatch sub-zones
    MW_Top,
    MW_Bottom,
    MW_Left,
    MW_Right,
    MW_Center,

    // Navigator bottom sub-zones
    Nav_Top,
    Nav_Bottom,
    Nav_Left,
    Nav_Right,
    Nav_Center,

    // Bottom pane sub-zones
    Bot_Top,
    Bot_Bottom,
    Bot_Left,
    Bot_Right,
    Bot_Center,

    // MDI sub-zones
    Mdi_Top,
    Mdi_Bottom,
    Mdi_Left,
    Mdi_Right,
    Mdi_Center
}
