/*
 * Runs the installer and the release site as separate dotnet processes, so the tests reach them
 * only over the network. ProgramProcess starts a built program from the test output folder and
 * gathers its output and error text into one buffer for failure messages. InstallerProcess creates
 * a new temporary folder that holds a random token and a new self-signed certificate, starts the
 * installer on that folder, and provides an HTTPS client that sends the bearer header. Callers
 * should await StartAsync before making requests, because the process needs time to start
 * listening.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

// Every test starts the installer on port 8443, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts a program from this project's output as the README starts it, keeping its output for the
/// failure message, and stops it on dispose.
/// </summary>
sealed class ProgramProcess : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _output = new();

    /// <summary>
    /// Runs "dotnet &lt;program&gt;.dll" from the test output folder; the given entries are added
    /// to the inherited environment.
    /// </summary>
    public ProgramProcess(string program, IDictionary<string, string> environment, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) info.Environment[name] = value;
        _process = Process.Start(info)!;
        // The two handlers fire on other threads, so both append under the buffer's lock, and
        // Output reads under that same lock.
        _process.OutputDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.ErrorDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public bool HasExited => _process.HasExited;
    public int ExitCode => _process.ExitCode;
    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Dispose()
    {
        // Kills the whole tree only if it is still running, then waits, so the process is gone
        // before the caller deletes files it had open.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// One installer with a new config folder (token.sha256 and a self-signed tls.pfx) and stage,
/// reached over HTTPS on port 8443 with the bearer header.
/// </summary>
sealed class InstallerProcess : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("installer-test").FullName;
    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex token, new for each installer.
    /// </summary>
    public string Token { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public string PowerOffMarker => Path.Combine(Folder, "poweroff-requested");
    public HttpClient Client { get; }
    public ProgramProcess Program { get; }

    public InstallerProcess(string? token = null, params string[] args)
    {
        var config = Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName;
        // The file holds the token text plus a newline; passing another token lets a test start
        // the installer with a file it must refuse.
        File.WriteAllText(Path.Combine(config, "token.sha256"), (token ?? Token) + "\n");
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day before now to a day after, so it is already valid when the installer
        // loads it.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(Path.Combine(config, "tls.pfx"), certificate.Export(X509ContentType.Pfx, ""));
        // The power-off marker path goes through the environment, and the extra args follow the
        // folder options.
        Program = new ProgramProcess("Installer", new Dictionary<string, string> { ["INSTALLER_POWEROFF_MARKER"] = PowerOffMarker },
            [$"--Installer:ConfigDirectory={config}", $"--Installer:StagingDirectory={Path.Combine(Folder, "stage")}", .. args]);
        Client = NewClient($"Bearer {Token}");
    }

    public static HttpClient NewClient(string? authorization)
    {
        var client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        }) { BaseAddress = new Uri("https://localhost:8443/") };
        if (authorization is not null) client.DefaultRequestHeaders.Add("Authorization", authorization);
        return client;
    }

    /// Starts an installer and waits until it answers.
    public static async Task<InstallerProcess> StartAsync(params string[] args)
    {
        var installer = new InstallerProcess(null, args);
        // Polls every 100 ms. Failures, including non-success statuses, are swallowed while the
        // process runs and fewer than 300 tries have passed. The wait therefore ends after about
        // 30 seconds or when the process exits, and the last exception is then thrown.
        for (var tries = 0; ; ++tries)
        {
            try
            {
                (await installer.Client.GetAsync("api/status")).EnsureSuccessStatusCode();
                return installer;
            }
            catch (HttpRequestException) when (!installer.Program.HasExited && tries < 300) { }
            await Task.Delay(100);
        }
    }

    public async Task<JsonElement> StatusAsync() => await Client.GetFromJsonAsync<JsonElement>("api/status");

    public async Task<JsonElement> ZramAsync() =>
        (await Client.GetFromJsonAsync<JsonElement[]>("api/disks"))!.Single(disk => disk.GetProperty("path").GetString() == "/dev/zram0");

    public Task<HttpResponseMessage> UploadAsync(string name, byte[] bytes, string sha256 = "")
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return Client.PutAsync($"api/image?name={Uri.EscapeDataString(name)}&sha256={sha256}", content);
    }

    public Task<HttpResponseMessage> FlashAsync(string diskId, string imageId, string confirmation) =>
        Client.PostAsJsonAsync("api/flash", new { diskId, imageId, confirmation });

    /// Waits for the flash job to end and returns its record.
    public async Task<JsonElement> FlashJobAsync()
    {
        // Gives up after 600 polls 100 ms apart, about a minute.
        for (var tries = 0; tries < 600; ++tries)
        {
            var job = (await StatusAsync()).GetProperty("job");
            if (job.GetProperty("state").GetString() is "complete" or "failed") return job;
            await Task.Delay(100);
        }
        throw new TimeoutException("The flash job did not end.");
    }

    public void Dispose()
    {
        // Disposes the client, then the process, and deletes the folder last, once nothing holds
        // files in it.
        Client.Dispose();
        Program.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port, which is released on return so another
        // process can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
