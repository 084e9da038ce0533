/*
 * Tests the private naming rules of IndexCreationViewModel on an instance that skips its
 * constructor, with only a real settings service and an index folder set. Private members are
 * reached through reflection, so renaming them breaks the test at run time.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using Odak.Indexing;
using Odak.Localization;
using Odak.Models;
using Odak.ViewModels;

namespace Odak.Tests;

public partial class IndexWindowsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odak-idxwin-").FullName;

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    [Fact]
    public void IndexName_TypedNameKeepsItsFolder_RegisteredNameIsNumbered_DefaultNameSkipsFolders()
    {
        var settings = new IndexSettingsService(NullLogger<IndexSettingsService>.Instance);
        // The GUID suffix keeps this registered name distinct from any other registered name.
        var taken = "Kayıtlı-" + Guid.NewGuid().ToString("N");
        settings.AddIndex(new IndexDefinition { Name = taken });
        // Only the fields the name rules read; the constructor needs App.
        var vm = (IndexCreationViewModel)RuntimeHelpers.GetUninitializedObject(typeof(IndexCreationViewModel));
        // The field is declared on BaseIndexingViewModel, so it is looked up on that type. The
        // naming rules read the registered names through it.
        typeof(BaseIndexingViewModel).GetField("_settingsService", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, settings);
        vm.IndexPath = _root;
        // If a method is renamed, GetMethod returns null and the call throws.
        string Call(string method, params object[] args) => (string)typeof(IndexCreationViewModel)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args)!;

        // A typed name whose folder exists stays, so the start step can warn that the folder is not empty.
        Directory.CreateDirectory(Path.Combine(_root, "Belgeler"));
        Assert.Equal("Belgeler", Call("EnsureUniqueIndexName", "Belgeler"));
        Assert.Equal(taken + "1", Call("EnsureUniqueIndexName", taken));

        Directory.CreateDirectory(Path.Combine(_root, Loc.F("IndexCreation_DefaultNameFormat", 1)));
        // A folder named with number 1 already exists under IndexPath, so the generator moves on
        // to number 2.
        Assert.Equal(Loc.F("IndexCreation_DefaultNameFormat", 2), Call("GenerateDefaultIndexName"));
    }
}
