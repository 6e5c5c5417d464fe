using System;
using System.Diagnostics.CodeAnalysis;
using Bramevo.Domain;
using Bramevo.Domain.Entities;
using BriveTra.Core.Interface.Services;
using BriveTra.Core.Models.Utils;
using BriveTra.Trading.Supports;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

/// <summary>
/// Bit values are powers of two so requirements can be combined with bitwise OR.
/// </summary>
[Flags]
public enum SinglePositionFlags
{
    None = 0,
    RequireOpenMarket = 1,
    RequireValidVolume = 2
}
