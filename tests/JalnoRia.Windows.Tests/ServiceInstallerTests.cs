/*
 * Checks that installing without the script beside the app fails before anything is logged.
 */
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

public sealed class ServiceInstallerTests
{
    [Fact]
    public async Task InstallAsyncWithoutScriptThrowsAndLogsNothing()
    {
        var log = new List<string>();

        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => new ServiceInstaller().InstallAsync(log.Add, CancellationToken.None));

        // The missing path is the script name in the application base directory, so the error
        // names exactly where it was looked for.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "install-service.ps1"), error.FileName);
        Assert.Empty(log);
    }
}
