/*
 * Drives a real installer process through its HTTP API: first one test per user job, then the
 * refusals. Image builds 1 MiB disk images with a valid MBR or GPT header, and Gzip and Xz
 * compress them so uploads cover every accepted format. Each test starts its own InstallerProcess
 * and disposes it. Tests that change machine state, such as resetting zram0, restore it in a
 * finally block, because later tests need the 64 MiB disk. AssertRefusedAsync expects a 400 answer
 * whose error text contains the given message.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

/// <summary>
/// One test a job of ../shared/JOBS.md, through the installer started as a user starts it, then the
/// refusals and checks that those jobs rest on. Run through stubs/with-stand-ins, which gives zram0 a
/// size and puts the power-off stand-in in place.
/// </summary>
public class InstallerTests
{
    /// A disk image of 1 MiB: a GPT header for 4096-byte sectors (zram0's size) or an MBR with one
    /// partition over 512-byte sectors, then random bytes so a written disk is told from a blank one.
    static byte[] Image(int sectorSize)
    {
        // From 512 KiB on, the image is random, so a written disk differs from a blank one; the
        // lower half stays zero apart from the headers.
        var image = new byte[1 << 20];
        RandomNumberGenerator.Fill(image.AsSpan(1 << 19));
        // The 0x55 0xAA signature at bytes 510 and 511 marks a valid MBR in both layouts.
        image[510] = 0x55;
        image[511] = 0xaa;
        // 1 MiB gives 256 sectors of 4096 bytes or 2048 sectors of 512 bytes.
        var sectors = image.Length / sectorSize;
        if (sectorSize == 4096)
        {
            "EFI PART"u8.CopyTo(image.AsSpan(4096));
            // Offset 32 holds the backup header LBA, the last sector (255 here); offset 48 holds
            // the last usable LBA, which is 250.
            BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(4096 + 32), (ulong)sectors - 1);
            BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(4096 + 48), (ulong)sectors - 6);
            return image;
        }
        // The first MBR partition entry starts at byte 446: type 0x83 at offset 4, start LBA 1 at
        // offset 8, and sector count at offset 12. A count of 2047 covers LBA 1 to 2047, ending
        // exactly at the image's end.
        image[446 + 4] = 0x83;
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(446 + 8), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(446 + 12), (uint)sectors - 1);
        return image;
    }

    static byte[] Gzip(byte[] bytes)
    {
        using var output = new MemoryStream();
        // The GZipStream is disposed before ToArray, so its trailer reaches the memory stream.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(bytes);
        return output.ToArray();
    }

    static byte[] Xz(byte[] bytes)
    {
        using var xz = Process.Start(new ProcessStartInfo("/usr/bin/xz", "--stdout")
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        var output = new MemoryStream();
        // Reading starts before writing, so xz cannot stall on a full output pipe while input is
        // still being written.
        var reading = xz.StandardOutput.BaseStream.CopyToAsync(output);
        xz.StandardInput.BaseStream.Write(bytes);
        // Closing standard input ends the input, which lets xz finish and close its output.
        xz.StandardInput.Close();
        reading.Wait();
        xz.WaitForExit();
        return output.ToArray();
    }

    static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    static async Task AssertRefusedAsync(HttpResponseMessage response, string message)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(message, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// Uploads a GPT image and flashes it to zram0 until the job ends.
    static async Task<(byte[] Image, JsonElement Job)> FlashZramAsync(InstallerProcess installer)
    {
        var image = Image(4096);
        var staged = await (await installer.UploadAsync("flash.img", image)).Content.ReadFromJsonAsync<JsonElement>();
        var response = await installer.FlashAsync((await installer.ZramAsync()).GetProperty("id").GetString()!,
            staged.GetProperty("id").GetString()!, "ERASE /dev/zram0");
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        return (image, await installer.FlashJobAsync());
    }

    [Fact]
    public async Task StartIsRefusedWithATokenFileOfAnotherLength()
    {
        // A token of 62 characters instead of 64; the installer must exit with an error rather
        // than listen.
        using var installer = new InstallerProcess(token: new string('a', 62));
        // ProgramProcess offers no way to wait for exit, so this polls on a pool thread.
        await Task.Run(() => { while (!installer.Program.HasExited) Thread.Sleep(100); });
        Assert.NotEqual(0, installer.Program.ExitCode);
        Assert.Contains("The installer access token is missing or invalid.", installer.Program.Output);
    }

    [Fact]
    public async Task EveryRequestNeedsTheBearerHeaderAndEveryAnswerCarriesTheSecurityHeaders()
    {
        using var installer = await InstallerProcess.StartAsync();
        using var anonymous = InstallerProcess.NewClient(null);
        // The same token in upper case must be refused, so the token comparison is case-sensitive.
        using var uppercase = InstallerProcess.NewClient($"Bearer {installer.Token.ToUpperInvariant()}");
        foreach (var (client, path, expected) in new[]
        {
            (anonymous, "/", HttpStatusCode.Unauthorized), (anonymous, "api/status", HttpStatusCode.Unauthorized),
            (uppercase, "api/status", HttpStatusCode.Unauthorized), (installer.Client, "api/status", HttpStatusCode.OK)
        })
        {
            var response = await client.GetAsync(path);
            Assert.Equal(expected, response.StatusCode);
            // The security headers are checked on the refused answers too, not only on the
            // accepted one.
            Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
            Assert.Equal("DENY", response.Headers.GetValues("X-Frame-Options").Single());
            Assert.StartsWith("default-src 'self'", response.Headers.GetValues("Content-Security-Policy").Single());
        }
    }

    [Fact]
    public async Task PageAndItsScriptAreServed()
    {
        using var installer = await InstallerProcess.StartAsync();
        var page = await installer.Client.GetStringAsync("/");
        Assert.Contains("<script src=\"app.js\"", page);
        Assert.Contains("/api/flash", await installer.Client.GetStringAsync("app.js"));
    }

    [Fact]
    public async Task StatusGivesTheUploadLimitAndNoImageOrJobAfterStart()
    {
        using var installer = await InstallerProcess.StartAsync();
        var status = await installer.StatusAsync();
        Assert.True(status.GetProperty("maxUploadBytes").GetInt64() > 0);
        Assert.Equal(JsonValueKind.Null, status.GetProperty("image").ValueKind);
        Assert.Equal(JsonValueKind.Null, status.GetProperty("job").ValueKind);
    }

    [Fact]
    public async Task DiskListHoldsZram0()
    {
        using var installer = await InstallerProcess.StartAsync();
        var zram = await installer.ZramAsync();
        Assert.Equal(4096, zram.GetProperty("sectorSize").GetInt32());
        Assert.Equal(64L << 20, zram.GetProperty("bytes").GetInt64());
        Assert.Matches("^[0-9a-f]{64}$", zram.GetProperty("id").GetString());
    }

    [Theory]
    [InlineData("raw.img", 512)]
    [InlineData("gpt.img.gz", 4096)]
    [InlineData("gpt.img.xz", 4096)]
    public async Task UploadStagesARawGzipOrXzImage(string name, int sectorSize)
    {
        using var installer = await InstallerProcess.StartAsync();
        var image = Image(sectorSize);
        // Names ending in .gz or .xz get compressed bodies; raw.img gets the image as is.
        var upload = name.EndsWith(".gz") ? Gzip(image) : name.EndsWith(".xz") ? Xz(image) : image;
        // The checksum is sent in upper case, and status reports it in lower case, so either case
        // is accepted.
        var response = await installer.UploadAsync(name, upload, Sha256(upload).ToUpperInvariant());
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var staged = (await installer.StatusAsync()).GetProperty("image");
        Assert.Equal(name, staged.GetProperty("name").GetString());
        Assert.Equal(Sha256(upload), staged.GetProperty("sha256").GetString());
        // uploadBytes is the size as sent, while bytes is the size after decompression, 1 MiB in
        // every case.
        Assert.Equal(upload.Length, staged.GetProperty("uploadBytes").GetInt64());
        Assert.Equal(image.Length, staged.GetProperty("bytes").GetInt64());
        Assert.Equal(sectorSize, staged.GetProperty("sectorSize").GetInt32());
    }

    [Theory]
    [InlineData("image.txt", "Select a .img, .img.gz, or .img.xz installation image.")]
    [InlineData("checksum.img", "The uploaded image does not match the supplied SHA-256 checksum.")]
    [InlineData("blank.img", "The image needs a bootable disk partition table.")]
    [InlineData("protective.img", "The image has a protective MBR but its GPT header is missing.")]
    [InlineData("short.img", "The image is incomplete or has an invalid partition table.")]
    [InlineData("plain.img.gz", "The image is not valid gzip data.")]
    public async Task UploadRefusesAnotherNameAWrongChecksumOrABadImage(string name, string message)
    {
        using var installer = await InstallerProcess.StartAsync();
        var image = Image(512);
        switch (name)
        {
            // Without the 0x55 0xAA signature there is no partition table at all.
            case "blank.img": image = new byte[image.Length]; break;
            // Type 0xEE marks a protective MBR, but a 512-byte-sector image has no GPT header
            // after it.
            case "protective.img": image[446 + 4] = 0xee; break;
            // The partition runs one sector past the image's end.
            case "short.img": BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(446 + 12), (uint)image.Length / 512); break;
        }
        // Only checksum.img sends a checksum, 64 zeros, which does not match the image. In
        // short.img a count of 2048 from LBA 1 ends at LBA 2048, while the last sector is 2047.
        // The status check after each refusal shows nothing was staged.
        await AssertRefusedAsync(await installer.UploadAsync(name, image, name == "checksum.img" ? new string('0', 64) : ""), message);
        Assert.Equal(JsonValueKind.Null, (await installer.StatusAsync()).GetProperty("image").ValueKind);
    }

    [Fact]
    public async Task UploadIsRefusedWithoutATargetDisk()
    {
        using var installer = await InstallerProcess.StartAsync();
        // A reset zram0 has no size, so no disk qualifies; stubs/with-stand-ins gave it 64 MiB.
        File.WriteAllText("/sys/block/zram0/reset", "1");
        // The finally block restores 64M even if the assertion fails, since later tests depend on
        // zram0's size.
        try
        {
            await AssertRefusedAsync(await installer.UploadAsync("raw.img", Image(512)),
                "Connect a writable, unused target disk before uploading an image.");
        }
        finally { File.WriteAllText("/sys/block/zram0/disksize", "64M"); }
    }

    [Fact]
    public async Task DownloadStagesTheNewestImageThatTheReleaseSiteLists()
    {
        // The port is chosen before the installer starts, so its release-site setting can point
        // there before the site runs.
        var port = InstallerProcess.FreePort();
        using var installer = await InstallerProcess.StartAsync($"--Installer:ReleaseSite=http://127.0.0.1:{port}/");
        var releases = Directory.CreateDirectory(Path.Combine(installer.Folder, "releases")).FullName;
        var site = new ProgramProcess("ReleaseSite", new Dictionary<string, string>(),
            $"--Folder={releases}", $"--urls=http://127.0.0.1:{port}");
        try
        {
            using var probe = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            // Waits up to about 10 seconds for the site to answer, and stops early if the site
            // exits.
            for (var tries = 0; tries < 100 && !site.HasExited; ++tries)
            {
                try { await probe.GetAsync("api/releases/latest-image"); break; }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            // The releases folder is still empty, so the site answers 204 and the installer
            // refuses.
            await AssertRefusedAsync(await installer.Client.PostAsync("api/image/download", null),
                "No installation image is currently available");

            // Versions compare numerically after the leading v is trimmed, so 1.10.0 beats 1.9.0,
            // although "1.9" sorts after "1.10" as text.
            Directory.CreateDirectory(Path.Combine(releases, "1.9.0"));
            File.WriteAllBytes(Path.Combine(releases, "1.9.0", "old.img"), Image(512));
            var newer = Gzip(Image(4096));
            Directory.CreateDirectory(Path.Combine(releases, "v1.10.0"));
            File.WriteAllBytes(Path.Combine(releases, "v1.10.0", "new.img.gz"), newer);
            Assert.Equal(HttpStatusCode.OK, (await installer.Client.PostAsync("api/image/download", null)).StatusCode);
            var staged = (await installer.StatusAsync()).GetProperty("image");
            Assert.Equal("new.img.gz", staged.GetProperty("name").GetString());
            Assert.Equal(Sha256(newer), staged.GetProperty("sha256").GetString());
        }
        finally { site.Dispose(); }
        // With the site stopped, the same request fails to connect and gets a different refusal.
        await AssertRefusedAsync(await installer.Client.PostAsync("api/image/download", null),
            "Could not download the image from images.example.");
    }

    [Fact]
    public async Task FlashWritesTheImageToZram0AndVerifiesIt()
    {
        using var installer = await InstallerProcess.StartAsync();
        var (image, job) = await FlashZramAsync(installer);
        Assert.Equal("complete", job.GetProperty("state").GetString());
        // writtenBytes counts the whole image, 1 MiB.
        Assert.Equal(image.Length, job.GetProperty("writtenBytes").GetInt64());
        var written = new byte[image.Length];
        // Reads back exactly the image's length from the device; the rest of the 64 MiB is not
        // compared.
        using (var disk = File.OpenRead("/dev/zram0")) disk.ReadExactly(written);
        Assert.Equal(image, written);
    }

    [Fact]
    public async Task FlashRefusesStaleIdsAWrongConfirmationAndAnImageOfAnotherSectorSize()
    {
        using var installer = await InstallerProcess.StartAsync();
        var imageId = (await (await installer.UploadAsync("raw.img", Image(512))).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("id").GetString()!;
        var diskId = (await installer.ZramAsync()).GetProperty("id").GetString()!;
        // Each call changes one input from a valid request: an unknown image id, then an unknown
        // disk id, then the wrong device in the confirmation. The last call is fully valid except
        // for a 512-byte-sector image against zram0's 4096-byte sectors.
        await AssertRefusedAsync(await installer.FlashAsync(diskId, new string('0', 32), "ERASE /dev/zram0"),
            "Upload and select an installation image first.");
        await AssertRefusedAsync(await installer.FlashAsync(new string('0', 64), imageId, "ERASE /dev/zram0"),
            "The selected disk changed or is now in use.");
        await AssertRefusedAsync(await installer.FlashAsync(diskId, imageId, "ERASE /dev/zram1"),
            "Type the requested confirmation for the selected disk.");
        await AssertRefusedAsync(await installer.FlashAsync(diskId, imageId, "ERASE /dev/zram0"),
            "The disk is too small or its logical sector size does not match the image.");
        // None of the refusals started a job.
        Assert.Equal(JsonValueKind.Null, (await installer.StatusAsync()).GetProperty("job").ValueKind);
    }

    [Fact]
    public async Task PowerOffRunsOnlyAfterACompletedFlash()
    {
        // The machine itself must never power off: only the stand-in may answer at /sbin/poweroff.
        Assert.Contains("Stand-in for the machine's power-off", File.ReadAllText("/sbin/poweroff"));
        using var installer = await InstallerProcess.StartAsync();
        // Before any flash has completed, power-off is refused.
        await AssertRefusedAsync(await installer.Client.PostAsync("api/poweroff", null),
            "Shut down is available once installation has completed.");
        Assert.Equal("complete", (await FlashZramAsync(installer)).Job.GetProperty("state").GetString());
        // 202 means accepted, not done; the marker file appears later.
        Assert.Equal(HttpStatusCode.Accepted, (await installer.Client.PostAsync("api/poweroff", null)).StatusCode);
        // Power-off keeps every other operation out once it has been accepted.
        await AssertRefusedAsync(await installer.UploadAsync("raw.img", Image(512)), "Another installer operation is in progress.");
        // Polls for the marker for about 10 seconds; the assertion's message carries the installer
        // output.
        for (var tries = 0; tries < 100 && !File.Exists(installer.PowerOffMarker); ++tries) await Task.Delay(100);
        Assert.True(File.Exists(installer.PowerOffMarker), installer.Program.Output);
    }
}
