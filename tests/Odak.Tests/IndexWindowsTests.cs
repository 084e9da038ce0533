using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using Odak.Indexing;
using Odak.Localization;
using Odak.Models;
using Odak.ViewModels;

namespace Odak.Tests;

/// <summary>The rules under the index screens that run without App or WPF.</summary>
public class IndexWindowsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odak-idxwin-").FullName;

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    [Fact]
    public void FileTypePicker_SelectsBySelectionKey_SharesItemsAcrossGroups_AndKeepsUnknownTypes()
    {
        var vm = new SelectFileTypesViewModel(new List<string> { ".jpeg", ".PDF", ".xyz" });

        Assert.Equal(new[] { ".jpg", ".pdf", ".xyz" }, vm.GetSelectedExtensions().Order());
        // .pdf stands in the recommended and the documents group as one item.
        var pdf = vm.Groups.SelectMany(g => g.Value).Where(i => i.Extension == ".pdf").Distinct().ToList();
        Assert.Equal(2, vm.Groups.Count(g => g.Value.Contains(pdf.Single())));
        var other = vm.Groups.Last();
        Assert.Equal(Loc.T("IndexSettings_OtherTypes"), other.Key);

        pdf.Single().IsSelected = false;
        other.Value.Single().IsSelected = false;
        Assert.Equal(new[] { ".jpg" }, vm.GetSelectedExtensions());
    }

    [Fact]
    public void IndexName_TypedNameKeepsItsFolder_RegisteredNameIsNumbered_DefaultNameSkipsFolders()
    {
        var settings = new IndexSettingsService(NullLogger<IndexSettingsService>.Instance);
        var taken = "Kayıtlı-" + Guid.NewGuid().ToString("N");
        settings.AddIndex(new IndexDefinition { Name = taken });
        // Only the fields the name rules read; the constructor needs App.
        var vm = (IndexCreationViewModel)RuntimeHelpers.GetUninitializedObject(typeof(IndexCreationViewModel));
        typeof(BaseIndexingViewModel).GetField("_settingsService", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, settings);
        vm.IndexPath = _root;
        string Call(string method, params object[] args) => (string)typeof(IndexCreationViewModel)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args)!;

        // A typed name whose folder exists stays, so the start step can warn that the folder is not empty.
        Directory.CreateDirectory(Path.Combine(_root, "Belgeler"));
        Assert.Equal("Belgeler", Call("EnsureUniqueIndexName", "Belgeler"));
        Assert.Equal(taken + "1", Call("EnsureUniqueIndexName", taken));

        Directory.CreateDirectory(Path.Combine(_root, Loc.F("IndexCreation_DefaultNameFormat", 1)));
        Assert.Equal(Loc.F("IndexCreation_DefaultNameFormat", 2), Call("GenerateDefaultIndexName"));
    }
}
