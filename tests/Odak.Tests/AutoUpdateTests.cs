using System.IO;
using Odak.Configuration;
using Odak.Updates;

namespace Odak.Tests;

/// <summary>
/// Automatic update below its timer and the licence check (both go through App): UpdateService
/// refusing a manifest that would write outside its staging folder.
/// </summary>
public sealed class AutoUpdateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odak-auto-").FullName;

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    private UpdateService NewUpdateService(UserSettingsService settings) =>
        new(settings) { StagingRoot = Path.Combine(_root, "staging", "root") };

    [Theory]
    [InlineData("2.0", "..\\..\\x.dll")]
    [InlineData("../../x", "x.dll")]
    public async Task An_entry_or_version_leaving_the_staging_folder_refuses_the_update_before_anything_is_written(string version, string path)
    {
        var settings = new UserSettingsService(Path.Combine(_root, "settings"));
        var service = NewUpdateService(settings);
        var manifest = new UpdateManifest { Version = version, Common = { new UpdateOperation { Action = "ADD", Path = path, NewSha256 = "AA" } } };

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(manifest, "pro", "tr", 1, CancellationToken.None));
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }
}
