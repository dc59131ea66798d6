/*
 * Stages an uploaded disk image, checks it, and writes it to a chosen local disk. An upload is
 * streamed to a partial file while it is hashed. The file is then decompressed once to find the
 * sector size, check the partition table and hash the expanded bytes, and only then is it promoted
 * to the staged image. Starting a flash re-lists the disks, matches the selected id and the typed
 * confirmation, and runs a background job that opens the device exclusively, wipes it, pipes the
 * image through dd and hashes a read-back. Uploads, flashing and power-off share one single-slot
 * semaphore, and progress is published by replacing the volatile image and job records.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

internal sealed partial class Installer
{
   const int BufferSize = 1 << 20;
   /// <summary>
   /// Held back from MemAvailable when sizing uploads. For example, 2 GiB available minus 384 MiB
   /// leaves a limit of 1664 MiB, unless the stage has less free space.
   /// </summary>
   const long MemoryReserve = 384L * 1024 * 1024;
   enum ImageCompression
   {
      None,
      Gzip,
      Xz
   }

   /// <summary>
   /// UploadBytes is the size of the staged file as uploaded, and Bytes is the size after
   /// decompression. Sha256 covers the uploaded bytes, and ExpandedSha256 covers the decompressed
   /// bytes that the read-back is checked against.
   /// </summary>
   sealed record Image(string Id, string Name, long UploadBytes, long Bytes, string Sha256,
      string ExpandedSha256, int SectorSize, ImageCompression Compression);
   internal sealed record Disk(string Id, string Path, string Model, string Serial, long Bytes,
      int SectorSize, string DeviceNumber);
   sealed record FlashJob(string State, string Disk, long WrittenBytes, long TotalBytes, string? Error = null);

   readonly string _stage, _imagePath;
   readonly CancellationToken _stopping;
   readonly ILogger<Installer> _log;
   /// <summary>
   /// Gates upload, flash and power-off. Every caller tries with a zero timeout, so a second
   /// operation fails at once instead of queueing.
   /// </summary>
   readonly SemaphoreSlim _operation = new(1, 1);
   /// <summary>
   /// Both records are replaced whole and never mutated, so a reader such as Status sees one
   /// consistent snapshot.
   /// </summary>
   volatile Image? _image;
   volatile FlashJob? _job;

   [LibraryImport("/lib/libc.musl-x86_64.so.1", EntryPoint = "open",
      StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
   private static partial int NativeOpen(string path, int flags);

   /// <summary>
   /// Creates the stage with owner-only permissions and removes any staged or partial image already
   /// in it, so a new process starts with no image selected.
   /// </summary>
   public Installer(string stage, CancellationToken stopping, ILogger<Installer> log)
   {
      if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
      _stage = stage;
      _imagePath = Path.Combine(stage, "image.upload");
      _stopping = stopping;
      _log = log;
      Directory.CreateDirectory(stage,
         UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
      File.Delete(_imagePath);
      File.Delete(_imagePath + ".part");
   }

   public object Status() => new
   {
      MaxUploadBytes = UploadLimit(),
      Image = _image is { } image ? PublicImage(image) : null,
      Job = _job
   };

   /// <summary>
   /// Leaves out ExpandedSha256 and Compression, which are only used internally.
   /// </summary>
   static object PublicImage(Image image) => new
   {
      image.Id,
      image.Name,
      image.UploadBytes,
      image.Bytes,
      image.Sha256,
      image.SectorSize
   };

   long UploadLimit()
   {
      var meminfo = File.ReadLines("/proc/meminfo").First(line =>
            line.StartsWith("MemAvailable:", StringComparison.Ordinal))
         .Split(' ', StringSplitOptions.RemoveEmptyEntries);
      var memory = long.Parse(meminfo[1], CultureInfo.InvariantCulture) * 1024;
      var disk = new DriveInfo(_stage).AvailableFreeSpace;
      // If MemAvailable is below the reserve, the difference is negative and the limit clamps to
      // 0, which rejects every upload of non-zero length.
      return Math.Max(0, Math.Min(disk, memory - MemoryReserve));
   }

   public async Task<object> UploadAsync(string name, long length, string expected, Stream source, CancellationToken ct)
   {
      if (!await _operation.WaitAsync(0, ct))
         throw new InstallerException("Another installer operation is in progress.");
      var partial = _imagePath + ".part";
      try
      {
         var limit = UploadLimit();
         if (length > limit)
            throw new InstallerException("The image does not fit in the installer’s available RAM. " +
               "Use a smaller compressed image or boot with more RAM.");
         var disks = await DisksAsync(ct);
         // DefaultIfEmpty yields 0 when no disk qualifies. The largest disk size is used as the
         // cap on the decompressed size.
         var largest = disks.Select(disk => disk.Bytes).DefaultIfEmpty().Max();
         if (largest == 0) throw new InstallerException("Connect a writable, unused target disk before uploading an image.");
         (long Length, string Sha256) upload;
         {
            // The inner block disposes the file before it is reopened for decompression.
            await using var output = File.Create(partial, BufferSize);
            upload = await ReadImageAsync(source, output, length, ct);
         }
         if (upload.Length != length) throw new InstallerException("The image upload was incomplete.");
         if (expected.Length > 0 && !upload.Sha256.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InstallerException("The uploaded image does not match the supplied SHA-256 checksum.");
         // Compression is chosen only from the file name suffix. A wrong suffix surfaces later as
         // a decode or partition-table error.
         var compression = name.EndsWith(".xz", StringComparison.OrdinalIgnoreCase) ? ImageCompression.Xz
            : name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? ImageCompression.Gzip
            : ImageCompression.None;
         var header = new byte[8 * 1024];
         (long Length, string Sha256) expanded = (0, "");
         var sectorSize = 0;
         await WithImageAsync(partial, compression, async target =>
         {
            // The header is passed back as initial data below, so the expanded hash and length
            // still cover the whole decompressed stream.
            var read = await ReadHeaderAsync(target, header, ct);
            sectorSize = DiskImageSectorSize(header.AsSpan(..read));
            expanded = await ReadImageAsync(target, null, largest, ct, header.AsMemory(..read));
         }, ct);
         // The expanded image must be a whole number of sectors, and its partition table must lie
         // inside it.
         if (expanded.Length % sectorSize != 0 || !ImageFitsPartitionTable(header, sectorSize, expanded.Length))
            throw new InstallerException("The image is incomplete or has an invalid partition table.");
         // Promotion happens only after every check, so a rejected upload never replaces the
         // current staged image.
         File.Move(partial, _imagePath, overwrite: true);
         // A fresh id per upload makes StartAsync reject requests that still name an earlier
         // image.
         _image = new Image(Guid.NewGuid().ToString("N"), name, length, expanded.Length, upload.Sha256,
            expanded.Sha256, sectorSize, compression);
         // Clearing the job also blocks power-off until the new image has been flashed.
         _job = null;
         return PublicImage(_image);
      }
      catch (InvalidDataException)
      {
         // GZipStream reports corrupt data as InvalidDataException.
         throw new InstallerException("The image is not valid gzip data.");
      }
      finally
      {
         File.Delete(partial);
         _operation.Release();
      }
   }

   static async Task WithImageAsync(string path, ImageCompression compression,
      Func<Stream, Task> consume, CancellationToken ct)
   {
      if (compression == ImageCompression.Xz)
      {
         using var decoder = StartProcess("/usr/bin/xz",
            ["--format=xz", "--decompress", "--stdout", "--threads=1", "--memlimit-decompress=128MiB", "--", path]);
         // Stderr is drained concurrently so xz cannot block on a full pipe while stdout is being
         // consumed.
         var errors = decoder.StandardError.ReadToEndAsync();
         try
         {
            await consume(decoder.StandardOutput.BaseStream);
            await decoder.WaitForExitAsync(ct);
            if (decoder.ExitCode != 0)
               throw new InstallerException($"XZ decompression failed: {(await errors).Trim()}");
         }
         finally
         {
            // Reached when consume or the wait throws. It kills xz and waits for it, so no process
            // or pending read outlives the call.
            if (!decoder.HasExited) decoder.Kill(entireProcessTree: true);
            await decoder.WaitForExitAsync(default);
            _ = await errors;
         }
         return;
      }
      await using var file = File.OpenRead(path);
      if (compression == ImageCompression.Gzip)
      {
         await using var gzip = new GZipStream(file, CompressionMode.Decompress);
         await consume(gzip);
         return;
      }
      await consume(file);
   }

   /// <summary>
   /// Loops because one read may return fewer bytes than requested. It returns a short count only
   /// at end of stream.
   /// </summary>
   static async Task<int> ReadHeaderAsync(Stream stream, byte[] header, CancellationToken ct)
   {
      var length = 0;
      int read;
      while (length < header.Length &&
            (read = await stream.ReadAsync(header.AsMemory(length), ct)) != 0)
         length += read;
      return length;
   }

   /// <summary>
   /// Uses the standard MBR boot signature, then looks for a GPT header in LBA 1, trying 512-byte
   /// and then 4096-byte sectors. The 8 KiB header buffer is large enough for the 4096 offset plus
   /// the 92-byte GPT header. Without GPT, a 0xEE protective entry is an error, and any other
   /// non-empty MBR entry means a 512-byte MBR image.
   /// </summary>
   static int DiskImageSectorSize(ReadOnlySpan<byte> header)
   {
      if (header.Length < 512 || header[510] != 0x55 || header[511] != 0xaa)
         throw new InstallerException("The image needs a bootable disk partition table.");
      foreach (var sector in (int[])[512, 4096])
         if (header.Length >= sector + 92 && header.Slice(sector, 8).SequenceEqual("EFI PART"u8))
            return sector;
      var used = false;
      for (var index = 0; index < 4; ++index)
      {
         var type = header[446 + index * 16 + 4];
         if (type == 0xee) throw new InstallerException("The image has a protective MBR but its GPT header is missing.");
         used |= type != 0;
      }
      if (used) return 512;
      throw new InstallerException("The image does not contain a disk partition table.");
   }

   static bool ImageFitsPartitionTable(ReadOnlySpan<byte> header, int sectorSize, long bytes)
   {
      var sectors = (ulong)(bytes / sectorSize);
      if (header.Length >= sectorSize + 92 && header.Slice(sectorSize, 8).SequenceEqual("EFI PART"u8))
      {
         // Offset 32 of a GPT header is the backup header LBA, and offset 48 is the last usable
         // LBA. For 1 GiB at 512 bytes (2097152 sectors), a backup at 2097151 and last usable at
         // 2097118 pass.
         var backup = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(sectorSize + 32, 8));
         var last = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(sectorSize + 48, 8));
         return backup < sectors && backup > last;
      }
      for (var index = 0; index < 4; ++index)
      {
         var entry = header.Slice(446 + index * 16, 16);
         if (entry[4] == 0) continue;
         var start = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(8));
         var count = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(12));
         // Each used entry must start past sector 0 and end inside the image. For example, start
         // 2048 with count 1000 fails on a 2000-sector image. The addition is done in ulong so two
         // large uint values cannot wrap.
         if (start == 0 || count == 0 || (ulong)start + count > sectors) return false;
      }
      return true;
   }

   /// <summary>
   /// Hashes any initial bytes first. Without exact, it reads to end of stream and throws once the
   /// total passes max. With exact, it stops after max bytes, which is how a disk larger than the
   /// image is read back only as far as the image.
   /// </summary>
   static async Task<(long Length, string Sha256)> ReadImageAsync(Stream input, Stream? output, long max,
      CancellationToken ct, ReadOnlyMemory<byte> initial = default, bool exact = false)
   {
      using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
      hash.AppendData(initial.Span);
      var length = (long)initial.Length;
      var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
      try
      {
         while (!exact || length < max)
         {
            // With max 5 MiB and a 1 MiB buffer, this requests five full buffers and then leaves
            // the loop without reading further.
            var requested = exact ? (int)Math.Min(BufferSize, max - length) : BufferSize;
            var read = await input.ReadAsync(buffer.AsMemory(..requested), ct);
            if (read == 0) break;
            length += read;
            if (length > max) throw new InstallerException("The image exceeds the available capacity.");
            hash.AppendData(buffer.AsSpan(..read));
            if (output is not null) await output.WriteAsync(buffer.AsMemory(..read), ct);
         }
         return (length, Convert.ToHexStringLower(hash.GetHashAndReset()));
      }
      finally
      {
         ArrayPool<byte>.Shared.Return(buffer);
      }
   }

   public async Task<Disk[]> DisksAsync(CancellationToken ct)
   {
      using var json = JsonDocument.Parse(await RunAsync("/bin/lsblk", [
         "--json", "--bytes", "--paths", "--tree", "--output",
         "NAME,KNAME,MAJ:MIN,TYPE,SIZE,MODEL,SERIAL,WWN,RO,LOG-SEC,MOUNTPOINTS"
      ], ct));
      // The sysfs lookups are passed in as delegates, so FindDisks itself reads only the JSON.
      return FindDisks(json.RootElement.GetProperty("blockdevices"), HasHolders, DiskSequence);
   }

   static bool HasHolders(string name)
   {
      var holders = Path.Combine("/sys/class/block", Path.GetFileName(name), "holders");
      // A missing holders directory counts as in use, the same as a non-empty one.
      return !Directory.Exists(holders) || Directory.EnumerateFileSystemEntries(holders).Any();
   }

   static string? DiskSequence(string name)
   {
      try
      {
         return File.ReadAllText(Path.Combine("/sys/class/block", Path.GetFileName(name), "diskseq")).Trim();
      }
      catch (IOException) { return null; }
   }

   /// <summary>
   /// Keeps only writable, non-empty, unused whole disks with a plain device name, a numeric
   /// major:minor and a 512 or 4096 logical sector. Each disk's id is a SHA-256 over its
   /// identifying fields.
   /// </summary>
   static Disk[] FindDisks(JsonElement devices, Func<string, bool> hasHolders, Func<string, string?> diskSequence)
   {
      var disks = new List<Disk>();
      foreach (var row in devices.EnumerateArray())
      {
         var name = Text(row, "name");
         if (Text(row, "type") != "disk" || !Regex.IsMatch(name, "\\A/dev/[A-Za-z0-9._-]+\\z") ||
               !row.TryGetProperty("ro", out var readOnly) || readOnly.ValueKind != JsonValueKind.False ||
               !row.TryGetProperty("size", out var size) || !size.TryGetInt64(out var bytes) || bytes <= 0 ||
               !row.TryGetProperty("log-sec", out var sector) || !sector.TryGetInt32(out var logicalSector) ||
               logicalSector is not (512 or 4096) || IsInUse(row)) continue;
         var serial = Text(row, "serial").Trim();
         var deviceNumber = Text(row, "maj:min");
         if (!Regex.IsMatch(deviceNumber, "\\A[0-9]+:[0-9]+\\z")) continue;
         var model = Text(row, "model").Trim();
         // The serial and WWN can be empty or shared on cheap hardware.
         // Tie the operator's confirmation to the hardware device instead as well.
         // The sysfs sequence changes each time the hardware is detected by the
         // kernel, so USB replugs and disk replacements cause the
         // identifier to change.
         if (!ulong.TryParse(diskSequence(Text(row, "kname")), out var sequence)) continue;
         // The id changes when any of these fields changes, including the kernel disk sequence on
         // a replug. A stale selection then no longer matches in StartAsync or FlashAsync.
         var signature = string.Join('|', name, deviceNumber, sequence,
            Text(row, "wwn"), serial, model, bytes, logicalSector);
         var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(signature)));
         disks.Add(new Disk(id, name, model, serial, bytes, logicalSector, deviceNumber));
      }
      return [.. disks.OrderBy(disk => disk.Path, StringComparer.Ordinal)];

      // A row is in use if it has a mount point, has no kernel name or has holders. It is also in
      // use if any child is not a partition or is itself in use, checked recursively.
      bool IsInUse(JsonElement row)
      {
         if (row.TryGetProperty("mountpoints", out var mounts) && mounts.ValueKind == JsonValueKind.Array &&
            mounts.EnumerateArray().Any(mount => mount.ValueKind != JsonValueKind.Null)) return true;
         var kname = Text(row, "kname");
         if (kname.Length == 0 || hasHolders(kname)) return true;
         return row.TryGetProperty("children", out var children) && children.EnumerateArray().Any(child =>
            Text(child, "type") != "part" || IsInUse(child));
      }
   }

   static string Text(JsonElement row, string key) =>
      row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ?
         value.GetString()! : "";

   /// <summary>
   /// On success the semaphore stays held and FlashAsync releases it when the job ends. On any
   /// failure it is released here.
   /// </summary>
   public async Task<object> StartAsync(FlashRequest request, CancellationToken ct)
   {
      if (!await _operation.WaitAsync(0, ct))
         throw new InstallerException("Another installer operation is in progress.");
      try
      {
         var image = _image;
         if (image is null || image.Id != request.ImageId)
            throw new InstallerException("Upload and select an installation image first.");
         var currentDisks = await DisksAsync(ct);
         var disk = currentDisks.SingleOrDefault(disk => disk.Id == request.DiskId) ??
            throw new InstallerException("The selected disk changed or is now in use.");
         // The confirmation must equal exactly "ERASE " followed by the device path, for example
         // "ERASE /dev/sdb".
         if (request.Confirmation != $"ERASE {disk.Path}")
            throw new InstallerException("Type the requested confirmation for the selected disk.");
         if (disk.Bytes < image.Bytes || disk.SectorSize != image.SectorSize)
            throw new InstallerException("The disk is too small or its logical sector size does not match the image.");
         using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopping);
         // Refuses to start if the request is cancelled or the host is already stopping.
         linked.Token.ThrowIfCancellationRequested();
         _job = new FlashJob("preparing", disk.Path, 0, image.Bytes);
         // The job gets only the host stopping token, so it keeps running after the request
         // completes.
         _ = Task.Run(() => FlashAsync(image, disk, _stopping));
         return _job;
      }
      catch
      {
         _operation.Release();
         throw;
      }
   }

   public async Task PowerOffAsync(CancellationToken ct)
   {
      if (!await _operation.WaitAsync(0, ct))
         throw new InstallerException("Wait for the installer to finish.");
      // While the semaphore is held, no upload or flash can start.
      if (_job?.State != "complete")
      {
         _operation.Release();
         throw new InstallerException("Shut down is available once installation has completed.");
      }
      // On success the semaphore is never released, so nothing can start while power-off proceeds.
      // It is released only if poweroff fails. The one-second delay means the method returns well
      // before poweroff runs.
      _ = Task.Run(async () =>
      {
         try
         {
            await Task.Delay(TimeSpan.FromSeconds(1));
            await RunAsync("/sbin/poweroff", [], CancellationToken.None);
         }
         catch (Exception exception)
         {
            _log.LogError(exception, "Could not power off the installer");
            _operation.Release();
         }
      });
   }

   async Task FlashAsync(Image image, Disk disk, CancellationToken ct)
   {
      try
      {
         const int O_RDWR = 0x2, O_EXCL = 0x80, O_NOFOLLOW = 0x20000, O_CLOEXEC = 0x80000;
         // On Linux, O_EXCL on a block device fails if the device is in use. The handle is held
         // for the whole job, which keeps that claim. A failed open returns -1, which
         // SafeFileHandle reports as invalid.
         using var locked = new SafeFileHandle(
            NativeOpen(disk.Path, O_RDWR | O_EXCL | O_NOFOLLOW | O_CLOEXEC), ownsHandle: true);
         if (locked.IsInvalid)
            throw new InstallerException("The target is busy or could not be opened exclusively.");
         // We still need to reestablish the association between the path and
         // the actual disk. A path can point to anything else, even
         // though we verified the block device above.
         var pinned = $"/proc/{Environment.ProcessId}/fd/{locked.DangerousGetHandle()}";
         // stat prints the device numbers in hex. For example, "8:10" parses to major 8 and minor
         // 16 and must equal the recorded "8:16".
         var numbers = (await RunAsync("/bin/stat", ["-L", "--format", "%t:%T", "--", pinned], ct))
            .Trim().Split(':');
         if (numbers.Length != 2 || !uint.TryParse(numbers[0], NumberStyles.HexNumber, null, out var major) ||
               !uint.TryParse(numbers[1], NumberStyles.HexNumber, null, out var minor) ||
               $"{major}:{minor}" != disk.DeviceNumber || !(await DisksAsync(ct))
                  .Any(current => current.Id == disk.Id))
            throw new InstallerException("The target changed after selection. Select the disk again.");
         var staged = new FileInfo(_imagePath);
         // Only the size is compared with the uploaded size here. The content is checked by the
         // read-back hash.
         if (staged.Length != image.UploadBytes) throw new InstallerException("The staged image changed. Upload it again.");
         _job = new FlashJob("clearing", disk.Path, 0, image.Bytes);
         await RunAsync("/sbin/wipefs", ["--all", "--force", "--lock=yes", "--", pinned], ct);
         _job = new FlashJob("writing", disk.Path, 0, image.Bytes);
         await WithImageAsync(_imagePath, image.Compression,
            input => WriteDiskAsync(pinned, input, written =>
               _job = new FlashJob("writing", disk.Path, Math.Min(written, image.Bytes), image.Bytes), ct), ct);
         _job = new FlashJob("verifying", disk.Path, image.Bytes, image.Bytes);
         await using var source = File.OpenRead(pinned);
         // Reads exactly the image length from the device, because the disk may be larger than the
         // image.
         var (length, hash) = await ReadImageAsync(source, null, image.Bytes, ct, exact: true);
         if (length != image.Bytes || hash != image.ExpandedSha256)
            throw new InstallerException("Read-back verification failed. Treat the target as incomplete.");
         _job = new FlashJob("complete", disk.Path, image.Bytes, image.Bytes);
      }
      catch (Exception exception)
      {
         _log.LogError(exception, "Installation failed for {Disk}", disk.Path);
         // Keeps the last reported byte count. Unexpected exceptions are logged in full but shown
         // only as a generic message.
         _job = new FlashJob("failed", disk.Path, _job?.WrittenBytes ?? 0, image.Bytes,
            exception is InstallerException ? exception.Message :
               "The disk operation failed. The target may be incomplete. Check the installer logs.");
      }
      finally { _operation.Release(); }
   }

   static async Task WriteDiskAsync(string disk, Stream input, Action<long> progress, CancellationToken ct)
   {
      // dd reads the image from stdin. With conv=fsync, data is flushed to the device before dd
      // exits, and notrunc leaves the target as it is.
      using var process = StartProcess("/bin/dd", [
         $"of={disk}", "bs=4M", "iflag=fullblock", "conv=fsync,notrunc", "status=progress"
      ], stdin: true);
      // Parses dd's stderr while the copy runs. The result is the final stderr line, which is used
      // in the failure message.
      var errors = ReadProgressAsync(process.StandardError, progress);
      try
      {
         await input.CopyToAsync(process.StandardInput.BaseStream, BufferSize, ct);
         // Closing stdin gives dd end of input so it can flush and exit.
         process.StandardInput.Close();
         await process.WaitForExitAsync(ct);
         if (process.ExitCode != 0)
            throw new IOException($"dd failed with exit code {process.ExitCode}: {await errors}");
      }
      finally
      {
         if (!process.HasExited) process.Kill(entireProcessTree: true);
         await process.WaitForExitAsync(default);
         _ = await errors;
      }
   }

   /// <summary>
   /// dd separates progress updates with carriage returns, so both CR and LF end a line. A line
   /// such as "104857600 bytes (105 MB, 100 MiB) copied" reports 104857600. Lines are capped at
   /// 1024 characters, and the result is the unfinished tail or else the last complete line.
   /// </summary>
   static async Task<string> ReadProgressAsync(StreamReader reader, Action<long> progress)
   {
      var buffer = new char[512];
      var line = new StringBuilder();
      var last = "";
      int read;
      while ((read = await reader.ReadAsync(buffer)) > 0)
      {
         for (var index = 0; index < read; ++index)
         {
            var character = buffer[index];
            if (character is not '\n' and not '\r')
            {
               if (line.Length < 1024) line.Append(character);
               continue;
            }
            if (line.Length == 0) continue;
            last = line.ToString();
            line.Clear();
            var end = last.IndexOf(" bytes", StringComparison.Ordinal);
            if (end > 0 && long.TryParse(last.AsSpan(0, end), out var bytes)) progress(bytes);
         }
      }
      return line.Length > 0 ? line.ToString() : last;
   }

   static Process StartProcess(string executable, string[] args, bool stdin = false)
   {
      var info = new ProcessStartInfo(executable)
      {
         UseShellExecute = false,
         RedirectStandardOutput = true,
         RedirectStandardError = true,
         RedirectStandardInput = stdin
      };
      // A C locale keeps tool output in a predictable format for parsing, such as dd's byte counts
      // and lsblk's fields.
      info.Environment["LC_ALL"] = "C";
      // ArgumentList passes each argument as is, without shell parsing.
      foreach (var arg in args) info.ArgumentList.Add(arg);
      return Process.Start(info) ?? throw new IOException("Could not start " + executable + ".");
   }

   static async Task<string> RunAsync(string executable, string[] args, CancellationToken ct)
   {
      using var process = StartProcess(executable, args);
      // Both streams are read before waiting, so neither pipe can fill and stall the child.
      var stdout = process.StandardOutput.ReadToEndAsync();
      var stderr = process.StandardError.ReadToEndAsync();
      try { await process.WaitForExitAsync(ct); }
      finally
      {
         // Runs when the wait is cancelled, so the child is killed and reaped before the exception
         // propagates.
         if (!process.HasExited) process.Kill(entireProcessTree: true);
         await process.WaitForExitAsync(default);
      }
      if (process.ExitCode != 0) throw new IOException($"{executable} exited {process.ExitCode}: {await stderr}");
      return await stdout;
   }
}
