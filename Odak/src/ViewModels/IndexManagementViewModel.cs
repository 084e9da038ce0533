using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Odak.Indexing;
using Odak.Models;
using Odak.UI;
using Odak.Views;

namespace Odak.ViewModels;

/// <summary>
/// İndeks yönetimi penceresinin veri modeli: tanımlı indekslerin listesi. Seçili indeks için
/// güncelleme sihirbazı ve indeks ayarları açılır; indeks listeden kaldırılabilir.
/// </summary>
public class IndexManagementViewModel : INotifyPropertyChanged
{
    private readonly IIndexService _indexService;
    private readonly IndexSettingsService _settingsService;
    private readonly IndexingJobService _jobService;
    private readonly ILogger<IndexUpdateViewModel> _updateLogger;
    private IndexDefinition? _selectedIndex;

    public IndexManagementViewModel(IIndexService indexService, IndexSettingsService settingsService,
        IndexingJobService jobService, ILogger<IndexUpdateViewModel> updateLogger)
    {
        _indexService = indexService;
        _settingsService = settingsService;
        _jobService = jobService;
        _updateLogger = updateLogger;
        UpdateIndexCommand = new RelayCommand(_ => OpenUpdate(), _ => SelectedIndex != null);
        IndexSettingsCommand = new RelayCommand(_ => OpenSettings(), _ => SelectedIndex != null);
        RemoveIndexCommand = new RelayCommand(_ => RemoveSelected(), _ => SelectedIndex != null);
        LoadCreationDates();
    }

    /// <summary>
    /// Oluşturma tarihi indeksin saklı meta verisinden okunur; paylaşılan indeks ağ üzerinde
    /// olabileceğinden arka planda. Okunamayan indeksin tarihi olduğu gibi kalır.
    /// </summary>
    private void LoadCreationDates()
    {
        foreach (var index in Indexes.ToList())
        {
            _ = Task.Run(() =>
            {
                if (_indexService.GetIndexMetadata(index.IndexPath)?.CreationDate is { } created)
                    index.CreationDate = created;
            });
        }
    }

    /// <summary>Servisin listesi; eklenen ve kaldırılan indeksler pencerede hemen görünür.</summary>
    public ObservableCollection<IndexDefinition> Indexes => _settingsService.Indexes;

    public IndexDefinition? SelectedIndex
    {
        get => _selectedIndex;
        set { _selectedIndex = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
    }

    public ICommand UpdateIndexCommand { get; }
    public ICommand IndexSettingsCommand { get; }
    public ICommand RemoveIndexCommand { get; }

    private void OpenUpdate()
    {
        var index = SelectedIndex;
        if (index == null) return;

        // An unfinished job that cannot be replaced is brought forward in its own window rather
        // than opening a second wizard for the same index.
        var job = _jobService.FindUnfinishedJob(index.IndexPath);
        if (job != null && !job.IsReplaceable)
        {
            IndexingJobWindows.Show(job);
            return;
        }

        var viewModel = new IndexUpdateViewModel(_indexService, _settingsService, index, _updateLogger);
        IndexingJobWindows.ShowDetached(new IndexUpdateWindow { ViewModel = viewModel });
    }

    private void OpenSettings()
    {
        var index = SelectedIndex;
        if (index == null) return;

        IndexingJobWindows.ShowDetached(new IndexSettingsWindow(
            new IndexSettingsViewModel(_indexService, _settingsService, _jobService, index)));
    }

    /// <summary>İndeksi yalnız listeden kaldırır; indeks klasörüne dokunulmaz.</summary>
    private void RemoveSelected()
    {
        var index = SelectedIndex;
        if (index == null) return;

        _settingsService.RemoveIndexes(new List<IndexDefinition> { index });
        _settingsService.SaveIndexes();
        SelectedIndex = null;
    }

    /// <summary>Pencere kapanınca çağrılır: tutulan seçim bırakılır.</summary>
    public void Cleanup()
    {
        SelectedIndex = null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
