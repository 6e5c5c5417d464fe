/*
 * Bit flags combined with OR; None means no requirement, and both set gives 3.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

[Flags]
public enum SinglePositionFlags
{
    None = 0,
    RequireOpenMarket = 1,
    RequireValidVolume = 2
}
