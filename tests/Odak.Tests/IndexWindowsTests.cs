using Odak.Localization;
using Odak.ViewModels;

namespace Odak.Tests;

/// <summary>The rules under the index screens that run without App or WPF.</summary>
public partial class IndexWindowsTests
{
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
}
