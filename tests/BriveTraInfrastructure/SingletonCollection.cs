using Xunit;

namespace Tests.BriveTraInfrastructure;

/// <summary>
/// The hub manager and the connection monitor are process-wide singletons that other parts'
/// tests drive too, so these tests run alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SingletonCollection
{
    public const string Name = "BriveTra.Infrastructure singletons";
}
