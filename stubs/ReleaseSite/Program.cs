/*
 * Stand-in for the public release site that OnlineImage downloads from, for a development machine
 * and the tests. It serves the folder given as --Folder, laid out as <folder>/<version>/<file>, over
 * plain HTTP on the address given as --urls, and computes the listing from the files in it.
 */
var app = WebApplication.CreateBuilder(args).Build();
var folder = app.Configuration["Folder"] ?? throw new ArgumentException("Give the folder to serve as --Folder=<path>.");

// The image in the highest version's folder, or 204 when there is none.
app.MapGet("/api/releases/latest-image", () =>
{
    var latest = Directory.EnumerateDirectories(folder)
        .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileName(path).TrimStart('v', 'V'), out var version) ? version : null))
        .Where(entry => entry.Version is not null)
        .OrderByDescending(entry => entry.Version).FirstOrDefault();
    var image = latest.Path is null ? null : new DirectoryInfo(latest.Path).EnumerateFiles().FirstOrDefault(file =>
        file.Name.EndsWith(".img") || file.Name.EndsWith(".img.gz") || file.Name.EndsWith(".img.xz"));
    return image is null ? Results.NoContent()
        : Results.Json(new { Version = Path.GetFileName(latest.Path), FileName = image.Name, Bytes = image.Length });
});
app.MapGet("/downloads/{version}/{file}", (string version, string file) =>
    Results.File(Path.Combine(folder, version, file), "application/octet-stream"));
app.Run();
