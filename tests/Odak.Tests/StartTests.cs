/*
 * Tests the app side of updating. UpdateService reads a manifest from a plain HTTP file server,
 * downloads the files for one edition into a staging folder and writes apply.json for OdakUpdater.
 * Serve runs an HttpListener over a local folder, Publish writes a manifest with common, Pro and
 * Standard entries plus their files, and NewService points a fresh settings store at the server.
 * Each test owns one temp root, which Dispose removes after stopping the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Odak.Configuration;
using Odak.Updates;

namespace Odak.Tests;

/// <summary>
/// The updater's join in the app: UpdateService fetches an update from a plain static file server
/// (a folder served on 127.0.0.1 in the test, as the real update server is not ours) into a
/// staging folder and writes apply.json in the form OdakUpdater reads.
/// </summary>
public class StartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odak-start-").FullName;
    private readonly HttpListener _server = new();

    public void Dispose()
    {
        try { _server.Stop(); _server.Close(); } catch { }
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>Serves the files of <paramref name="folder"/> over HTTP; anything else is 404.</summary>
    private string Serve(string folder)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is then released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string prefix = $"http://127.0.0.1:{port}/";
        _server.Prefixes.Add(prefix);
        _server.Start();
        // The serving loop runs until Stop makes GetContextAsync throw. URL paths are unescaped,
        // so "Odak Core.dll" is found from its %20 form.
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _server.GetContextAsync(); } catch { return; }
                string file = Path.Combine(folder, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/')));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        return prefix;
    }

    private (UpdateService Service, UserSettingsService Settings) NewService(string address)
    {
        // Settings live under the test root, so setting UpdateServerUrl affects only this service.
        var settings = new UserSettingsService(Path.Combine(_root, "settings"));
        settings.Settings.UpdateServerUrl = address;
        return (new UpdateService(settings) { StagingRoot = Path.Combine(_root, "staging") }, settings);
    }

    private string Publish()
    {
        string site = Path.Combine(_root, "site");
        Directory.CreateDirectory(Path.Combine(site, "lib"));
        // The manifest offers version 99.0.0, with one changed and one deleted common file and one
        // added file each for Pro and Standard.
        File.WriteAllText(Path.Combine(site, "manifest.json"),
            "{\"Version\":\"99.0.0\"," +
            "\"Common\":[{\"Action\":\"CHANGE\",\"Path\":\"lib/Odak Core.dll\",\"NewSha256\":\"AA\"},{\"Action\":\"DELETE\",\"Path\":\"old.dll\"}]," +
            "\"Pro\":[{\"Action\":\"ADD\",\"Path\":\"pro.txt\",\"NewSha256\":\"BB\"}]," +
            "\"Standard\":[{\"Action\":\"ADD\",\"Path\":\"std.txt\",\"NewSha256\":\"CC\"}]}");
        File.WriteAllText(Path.Combine(site, "manifest.sig"), "c2ln");
        File.WriteAllText(Path.Combine(site, "lib", "Odak Core.dll"), "core");
        File.WriteAllText(Path.Combine(site, "pro.txt"), "pro");
        File.WriteAllText(Path.Combine(site, "std.txt"), "std");
        return site;
    }

    [Fact]
    public async Task StandardUpdateIsStagedWithAnApplyPlanTheUpdaterReads()
    {
        string site = Publish();
        var (service, _) = NewService(Serve(site));

        var manifest = await service.CheckForUpdateAsync(new Version(1, 0, 0, 0), CancellationToken.None);
        Assert.NotNull(manifest);
        // The edition is passed as "standart", and 4242 is the process id written into the plan.
        string staging = await service.DownloadAsync(manifest!, "standart", "en", 4242, CancellationToken.None);

        // The signed bytes arrive unchanged, with the common and the Standard files only.
        Assert.Equal(File.ReadAllBytes(Path.Combine(site, "manifest.json")), File.ReadAllBytes(Path.Combine(staging, "manifest.json")));
        Assert.Equal("c2ln", File.ReadAllText(Path.Combine(staging, "manifest.sig")));
        Assert.Equal("core", File.ReadAllText(Path.Combine(staging, "lib", "Odak Core.dll")));
        Assert.True(File.Exists(Path.Combine(staging, "std.txt")));
        Assert.False(File.Exists(Path.Combine(staging, "pro.txt")));

        // Read as OdakUpdater reads it: case-insensitive, and "standard" as the edition.
        using var plan = JsonDocument.Parse(File.ReadAllText(Path.Combine(staging, "apply.json")));
        Assert.Equal(4242, plan.RootElement.GetProperty("Pid").GetInt32());
        // The given "standart" is written as "standard".
        Assert.Equal("standard", plan.RootElement.GetProperty("Edition").GetString());
        Assert.Equal("en", plan.RootElement.GetProperty("Language").GetString());
    }

    [Fact]
    public async Task ProUpdateTakesTheProFiles()
    {
        var (service, _) = NewService(Serve(Publish()));
        var manifest = await service.CheckForUpdateAsync(new Version(1, 0), CancellationToken.None);
        string staging = await service.DownloadAsync(manifest!, "pro", "tr", 1, CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(staging, "pro.txt")));
        Assert.False(File.Exists(Path.Combine(staging, "std.txt")));
        Assert.Contains("\"Edition\":\"pro\"", File.ReadAllText(Path.Combine(staging, "apply.json")));
    }

    [Fact]
    public async Task NoUpdateWhenTheServerHasNoNewerVersionOrNoAddressIsSet()
    {
        var (service, settings) = NewService(Serve(Publish()));
        // The same version as the server's counts as no update.
        Assert.Null(await service.CheckForUpdateAsync(new Version(99, 0, 0, 0), CancellationToken.None));

        // With an empty address, no update is reported.
        settings.Settings.UpdateServerUrl = "";
        Assert.Null(await service.CheckForUpdateAsync(new Version(1, 0), CancellationToken.None));
    }

    [Fact]
    public async Task AMissingUpdateFileFailsTheDownload()
    {
        string site = Publish();
        // Removing one Standard file makes the server answer 404 for it.
        File.Delete(Path.Combine(site, "std.txt"));
        var (service, _) = NewService(Serve(site));
        var manifest = await service.CheckForUpdateAsync(new Version(1, 0), CancellationToken.None);

        // The 404 must surface as HttpRequestException instead of a partial staging folder.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            service.DownloadAsync(manifest!, "standart", "tr", 1, CancellationToken.None));
    }
}
