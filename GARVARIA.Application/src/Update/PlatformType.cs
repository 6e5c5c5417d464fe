/*
 * Operating systems the update code tells apart; Unknown is the enum's default value.
 */
namespace GARVARIA.Application.Update;

public enum PlatformType
{
    Unknown,
    Windows,
    MacOS,
    Linux
}
