/*
 * Starts the HTTPS interface on Linux. It reads the stored token hash and TLS settings, registers
 * one shared installer, and maps JSON endpoints for status, disks, image download or upload,
 * flashing and power-off. A single middleware adds security headers and rejects any request
 * without the exact bearer header before static files or endpoints run, so the page itself also
 * needs the token.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

/// Serves the local-network installation interface.
public class Program
{
    private static void Main(string[] args)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("The installer requires Linux block devices.");

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var settings = builder.Configuration["Installer:ConfigDirectory"] ?? "/etc/crumple-installer";
        var staging = builder.Configuration["Installer:StagingDirectory"] ?? "/run/crumple-installer";
        // The file must hold 64 hex characters. Invalid hex throws during parsing, and any other
        // length is rejected below.
        var tokenHash = Convert.FromHexString(File.ReadAllText(Path.Combine(settings, "token.sha256")).Trim());
        if (tokenHash.Length != 32) throw new InvalidDataException("The installer access token is missing or invalid.");

        builder.WebHost.ConfigureKestrel(server =>
        {
            // No body size limit, so large image uploads are not cut off by Kestrel's default.
            server.Limits.MaxRequestBodySize = null;
            server.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
            server.ListenAnyIP(8443, listen => listen.UseHttps(Path.Combine(settings, "tls.pfx"), ""));
        });
        // One installer instance is shared by all requests and receives the host's stopping token.
        builder.Services.AddSingleton(services => new Installer(staging,
            services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping,
            services.GetRequiredService<ILogger<Installer>>()));
        if (builder.Configuration["Installer:ReleaseSite"] is { } releaseSite) OnlineImage.Site = new(releaseSite);
        var app = builder.Build();
        // Creates and empties the stage at start rather than at the first request.
        app.Services.GetRequiredService<Installer>();

        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["X-Frame-Options"] = "DENY";
            context.Response.Headers["Content-Security-Policy"] = "default-src 'self'; connect-src 'self'; img-src 'self'; style-src 'self'; worker-src 'self'; frame-ancestors 'none'";
            var token = context.Request.Headers.Authorization.ToString();
            // The header must be Bearer plus the stored hash in lowercase hex, 71 characters in
            // all, so uppercase hex is rejected.
            var expected = "Bearer " + Convert.ToHexString(tokenHash).ToLowerInvariant();
            // Equal lengths are checked first. The byte comparison itself takes the same time
            // wherever the first difference lies.
            var valid = token.Length == expected.Length && System.Security.Cryptography.CryptographicOperations
                .FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(token), System.Text.Encoding.ASCII.GetBytes(expected));
            if (!valid)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // Refusals the user can correct answer 400 with their message, which the page shows.
            try { await next(context); }
            catch (InstallerException refusal)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { error = refusal.Message });
            }
        });
        var files = new Microsoft.Extensions.FileProviders.ManifestEmbeddedFileProvider(typeof(Program).Assembly, "wwwroot");
        // Default files must precede static files so that a request for / is rewritten to an
        // embedded default page.
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = files });

        app.MapGet("/api/status", (Installer installer) => installer.Status());
        app.MapGet("/api/disks", async (Installer installer, CancellationToken ct) => await installer.DisksAsync(ct));
        app.MapPost("/api/image/download", (Installer installer, CancellationToken ct)
            => OnlineImage.DownloadAsync(installer, ct));
        app.MapPut("/api/image", async (HttpRequest request, Installer installer, CancellationToken ct) =>
        {
            var name = request.Query["name"].ToString();
            var sha256 = request.Query["sha256"].ToString().Trim();
            // The content type is compared as an exact string, and a missing or zero length, as
            // with chunked bodies, is refused.
            if (request.ContentType != "application/octet-stream" ||
                request.ContentLength is not > 0 || !OnlineImage.IsImageName(name))
                throw new InstallerException("Select a .img, .img.gz, or .img.xz installation image.");
            // Blank means no checksum, and the anchors \A and \z stop a trailing newline from
            // matching.
            if (sha256.Length != 0 && !Regex.IsMatch(sha256, @"\A[0-9A-Fa-f]{64}\z"))
                throw new InstallerException("Enter a valid SHA-256 checksum or leave the field blank.");
            return await installer.UploadAsync(name, request.ContentLength!.Value, sha256,
                request.Body, ct);
        });
        // Replies 202 Accepted, with whatever StartAsync returns as the body.
        app.MapPost("/api/flash", async (FlashRequest request, Installer installer, CancellationToken ct) =>
            Results.Accepted(value: await installer.StartAsync(request, ct)));
        app.MapPost("/api/poweroff", async (Installer installer, CancellationToken ct) =>
        {
            await installer.PowerOffAsync(ct);
            return Results.Accepted();
        });
        app.Run();
    }
}

internal sealed record FlashRequest(string DiskId, string ImageId, string Confirmation);
