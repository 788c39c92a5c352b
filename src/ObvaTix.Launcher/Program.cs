/*
 * Starts the local ObvaTix web server if it is not already answering, then opens the browser on
 * it. Main probes the health endpoint first, and only on failure launches the server executable as
 * a hidden child process and polls until it answers or the timeout passes. Any exception,
 * including a missing server executable, ends in an error message box.
 */
using System.Diagnostics;
using System.Net.Http;

namespace ObvaTix.Launcher;

internal static class Program
{
    /// <summary>
    /// Bounds the polling loop; a probe already started when the deadline passes can still run up
    /// to 2 seconds past it.
    /// </summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(45);
    private const string BrowserUrl = "http://localhost:5080";
    /// <summary>
    /// The probe uses the loopback address the server is bound to, while the browser opens
    /// localhost; both target port 5080.
    /// </summary>
    private const string ProbeUrl = "http://127.0.0.1:5080/health";

    [STAThread]
    private static async Task Main()
    {
        ApplicationConfiguration.Initialize();

        try
        {
            // If a server already answers, no second one is started and the browser opens straight
            // away.
            if (!await IsServerAvailableAsync())
            {
                StartLocalServer();

                if (!await WaitForServerAsync())
                {
                    ShowError("ObvaTix no pudo iniciar el servidor local.\n\nReiniciá Windows o ejecutá ObvaTix nuevamente. Si el problema continúa, revisá los registros de la aplicación.");
                    return;
                }
            }

            Process.Start(new ProcessStartInfo(BrowserUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            ShowError("No se pudo abrir ObvaTix.\n\n" + exception.Message);
        }
    }

    private static async Task<bool> IsServerAvailableAsync()
    {
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(2)
        };

        try
        {
            // Headers are enough because only the status code matters; any non-success status
            // counts as unavailable.
            using var response = await client.GetAsync(ProbeUrl, HttpCompletionOption.ResponseHeadersRead);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            // A refused connection while the server is still starting lands here; the 2-second
            // timeout surfaces as TaskCanceledException instead.
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    private static void StartLocalServer()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // The app subfolder is checked first, so it wins when both paths exist.
        var serverPath = new[]
            {
                Path.Combine(baseDirectory, "app", "ObvaTix.Api.exe"),
                Path.Combine(baseDirectory, "ObvaTix.Api.exe")
            }
            .FirstOrDefault(File.Exists);

        if (serverPath is null)
        {
            throw new FileNotFoundException("No se encontró el servidor local ObvaTix. Volvé a instalar la aplicación.");
        }

        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ObvaTix");
        // Creating it here ensures the server is handed a folder that exists; nothing changes if
        // it is already there.
        Directory.CreateDirectory(dataDirectory);

        var startInfo = new ProcessStartInfo
        {
            FileName = serverPath,
            Arguments = "--urls http://127.0.0.1:5080",
            WorkingDirectory = Path.GetDirectoryName(serverPath)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // Both the argument and this variable bind the server to loopback port 5080, matching the
        // probe address.
        startInfo.Environment["ASPNETCORE_URLS"] = "http://127.0.0.1:5080";
        startInfo.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        // The double underscore maps to a nested configuration key in ASP.NET Core, so the server
        // reads ObvaTix:DataDirectory.
        startInfo.Environment["ObvaTix__DataDirectory"] = dataDirectory;

        // The process handle is not kept, so the launcher only learns of success through the
        // health probe.
        Process.Start(startInfo);
    }

    private static async Task<bool> WaitForServerAsync()
    {
        var deadline = DateTimeOffset.UtcNow + StartupTimeout;

        while (DateTimeOffset.UtcNow < deadline)
        {
            if (await IsServerAvailableAsync())
            {
                return true;
            }

            await Task.Delay(750);
        }

        return false;
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(
            message,
            "ObvaTix",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
