/*
 * States of an update process; Idle, the first member, is the enum's default value.
 */
namespace GARVARIA.Application.Update;

public enum UpdateState
{
    Idle,
    Checking,
    Downloading,
    Verifying,
    Installing,
    Completed,
    Failed
}
