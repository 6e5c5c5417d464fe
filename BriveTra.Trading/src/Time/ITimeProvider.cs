using System;

namespace BriveTra.Trading.Time;

/// <summary>
/// 교체 가능한 시간 소스.
/// 테스트에서는 고정 시계를 주입해서 결정론적 테스트를 수행할 수 있다.
/// </summary>
public interface ITimeProvider
{
    /// <summary>현재 UTC 시각.</summary>
    DateTime UtcNow { get; }
}
