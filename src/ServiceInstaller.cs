/*
 * Runs the PowerShell install script shipped beside the app with administrator rights. Progress
 * goes to the log callback. It throws when the script is missing or exits with a non-zero code.
 */
using System.Diagnostics;

namespace JalnoRia.Windows.Services;

public sealed class ServiceInstaller
{
    public async Task InstallAsync(Action<string> log, CancellationToken cancellationToken)
    {
        var scriptPath = Path.Combine(AppContext.BaseDirectory, "install-service.ps1");
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException("install-service.ps1 was not found next to the app.", scriptPath);
        }

        log("Update service in progress. Confirm the Windows UAC prompt.");
        // UseShellExecute must be true for the runas verb to raise the UAC prompt. Declining the
        // prompt makes Process.Start throw.
        var info = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\" -Quiet",
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start service installer.");
        // Cancellation only stops the waiting; the elevated installer keeps running.
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(@"Service update failed. Check C:\ProgramData\JalnoRia\Service\logs\install-service.log");
        }

        log("Update service completed.");
    }
}
