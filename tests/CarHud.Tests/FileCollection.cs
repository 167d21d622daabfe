using Xunit;

namespace CarHud.Tests;

/// <summary>
/// AppSettings and AppLog both write beside the test assembly, so their tests run one at a time.
/// </summary>
[CollectionDefinition("Files", DisableParallelization = true)]
public class FileCollection
{
}
