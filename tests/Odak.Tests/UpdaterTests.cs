/*
 * Runs the built OdakUpdater as a separate process from its own copied install folder and checks
 * its exit codes: 1 with no argument, 2 for a staging folder without a plan, and 4 for a manifest
 * whose signature fails, in which case the install and staging files are left as they were. Stage
 * writes a plan, manifest, signature and new payload into one staging folder under the test's temp
 * root.
 */
using System.Diagnostics;

namespace Odak.Tests;

/// <summary>The updater run as a user runs it: a process with a staging folder.</summary>
public class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odak-upd-").FullName;

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    /// <summary>Copies the built updater into an install folder of its own and runs it there.</summary>
    private int RunUpdater(string installDir, params string[] args)
    {
        Directory.CreateDirectory(installDir);
        // Every OdakUpdater.* file is copied so that the dll runs beside its own runtime files.
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "OdakUpdater.*"))
            File.Copy(f, Path.Combine(installDir, Path.GetFileName(f)), true);
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(installDir, "OdakUpdater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both redirected streams are read to the end before WaitForExit, so a full pipe cannot
        // block the child process.
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    private static int ExitedPid()
    {
        // Starts "true" and waits for it, so the returned id names a process that has already
        // exited.
        using var p = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        p.WaitForExit();
        return p.Id;
    }

    private string Stage(string manifest, string signature)
    {
        string staging = Path.Combine(_root, "staging");
        Directory.CreateDirectory(staging);
        // The plan uses an exited process id, the Pro edition and English.
        File.WriteAllText(Path.Combine(staging, "apply.json"), $"{{\"Pid\":{ExitedPid()},\"Edition\":\"pro\",\"Language\":\"en\"}}");
        File.WriteAllText(Path.Combine(staging, "manifest.json"), manifest);
        File.WriteAllText(Path.Combine(staging, "manifest.sig"), signature);
        File.WriteAllText(Path.Combine(staging, "Odak.dll"), "new");
        return staging;
    }

    [Fact]
    public void NoArgumentExitsWithOne() => Assert.Equal(1, RunUpdater(Path.Combine(_root, "install")));

    [Fact]
    public void StagingWithoutPlanOrManifestExitsWithTwo()
    {
        string staging = Path.Combine(_root, "empty");
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Combine(staging, "manifest.json"), "{}");
        Assert.Equal(2, RunUpdater(Path.Combine(_root, "install"), staging));
    }

    [Fact]
    public void UnsignedManifestExitsWithFourAndTouchesNothing()
    {
        string install = Path.Combine(_root, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "Odak.dll"), "old");
        string manifest = "{\"Version\":\"9.9.9.9\",\"Common\":[{\"Action\":\"CHANGE\",\"Path\":\"Odak.dll\",\"NewSha256\":\"00\"}]}";
        // The signature file is given content that the updater must reject.
        string staging = Stage(manifest, "bm90IGEgc2lnbmF0dXJl");

        Assert.Equal(4, RunUpdater(install, staging));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Odak.dll")));
        Assert.True(File.Exists(Path.Combine(staging, "manifest.json")));
    }
}
