using System.Runtime;

namespace GARVARIA.Application.Services;

/// <summary>
/// The platform-wide refresh behind the toolbar's refresh button: after the charts reload their
/// data, memory they released is given back, large-object heap included.
/// </summary>
public class PlatformRefreshService
{
    public Task RefreshPlatformAsync() => Task.Run(() =>
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
    });
}
