/*
 * Code-behind of the main window: it wires the results grid, search box and suggestion list to
 * MainViewModel, builds the grid's columns from the user's settings, and opens the other windows
 * from the menu. The constructor subscribes to settings and indexing-job events and the Closed
 * handler removes those handlers, disposes the tray icon and shuts the application down. Job
 * events are moved onto the dispatcher before they touch view-model data or show messages. Hiding
 * to the tray creates one notify icon on first use and reuses it afterwards; restoring hides the
 * icon again, and its exit item closes this window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Odak.Configuration;
using Odak.Indexing;
using Odak.Localization;
using Odak.Models;
using Odak.Search;
using Odak.UI;
using Odak.ViewModels;

namespace Odak.Views
{
    /// <summary>
    /// Ana pencere: arama, sonuçlar, önizleme ve diğer tüm ekranları açan menü. Bildirim alanına
    /// (tepsi) gizlenebilir; ikinci bir örnek açılınca App onu geri getirir.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly string[] MetadataColumns = { "CreationDate", "Author", "LastAuthor" };

        private readonly UserSettings _settings;
        private readonly IndexingJobService _jobService;
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private bool _loadsMetadata;

        public MainWindow()
        {
            InitializeComponent();
            // Bu pencere ilk açılan pencere olmayabilir (ör. açılıştaki lisans iletisi).
            Application.Current.MainWindow = this;

            // _settings must be set before BuildColumns, which reads ResultColumns from it.
            _settings = Services.GetRequiredService<UserSettingsService>().Settings;
            _settings.PropertyChanged += OnSettingsChanged;
            BuildColumns();
            _jobService = Services.GetRequiredService<IndexingJobService>();
            _jobService.JobChanged += OnJobChanged;
            _jobService.JobFinished += OnJobFinished;

            // Each handler added above is removed here; adding a subscription means adding its
            // removal too.
            Closed += (_, _) =>
            {
                _settings.PropertyChanged -= OnSettingsChanged;
                _jobService.JobChanged -= OnJobChanged;
                _jobService.JobFinished -= OnJobFinished;
                _trayIcon?.Dispose();
                _trayIcon = null;
                // Closing this window ends the whole application, even while detached tool or job
                // windows are still open.
                Application.Current.Shutdown();
            };
        }

        /// <summary>
        /// The service provider must exist before this window is built; the null-forgiving operator
        /// only silences the compiler.
        /// </summary>
        private static IServiceProvider Services => App.ServiceProvider!;

        private MainViewModel? Vm => DataContext as MainViewModel;

        // ---- Tepsi ----

        public void MinimizeToTray()
        {
            // The icon and its menu are built on the first minimize only and reused on later ones.
            if (_trayIcon == null)
            {
                _trayIcon = new System.Windows.Forms.NotifyIcon { Text = "Odak", Icon = LoadAppIcon() };
                _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
                var menu = new System.Windows.Forms.ContextMenuStrip();
                menu.Items.Add(Loc.T("Main_TrayOpen"), null, (_, _) => RestoreFromTray());
                // Exit goes through Close, so the Closed handler still unsubscribes, disposes the
                // icon and shuts down.
                menu.Items.Add(Loc.T("Main_TrayExit"), null, (_, _) => Close());
                _trayIcon.ContextMenuStrip = menu;
            }
            // The icon is shown before the window hides, so the app stays reachable from the
            // notification area.
            _trayIcon.Visible = true;
            Hide();
        }

        public void RestoreFromTray()
        {
            // Hiding the icon on restore keeps it visible only while the window is hidden.
            if (_trayIcon != null) _trayIcon.Visible = false;
            Show();
            // Show does not undo a minimized state, so the state is reset before Activate.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Uses the icon of the running executable, falling back to the system application icon
        /// when the process path is null or extraction fails or throws.
        /// </summary>
        private static System.Drawing.Icon LoadAppIcon()
        {
            try
            {
                if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                    return icon;
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }

        // ---- İndeksleme işleri ----

        /// <summary>İşin indeksine, iş sürerken ne yapıldığını yazar (indeks ayarları penceresi okur).</summary>
        private void OnJobChanged(IndexingJob job) => Dispatcher.InvokeAsync(() =>
        {
            // Indexes are matched by path with SamePath rather than by object identity; a job
            // whose index is not in the list changes nothing.
            var index = Vm?.Indexes.FirstOrDefault(i => IndexingJobService.SamePath(i.IndexPath, job.IndexPath));
            // A finished job clears the status; a running one shows the create or update verb
            // according to its kind.
            if (index != null)
                index.ActiveJobStatus = job.IsFinished ? null
                    : Loc.T(job.Kind == IndexingJobKind.Create ? "IndexManagement_JobCreatingVerb" : "IndexManagement_JobUpdatingVerb");
        });

        /// <summary>Sonu kendi penceresinde gösterilmeyen kullanıcı işinin sonucu tepside balonla, değilse iletiyle bildirilir.</summary>
        private void OnJobFinished(IndexingJob job) => Dispatcher.InvokeAsync(() =>
        {
            // Automatic jobs, and jobs whose own window already reported the result, are not
            // announced again.
            if (job.CompletionShownInWindow || job.IsAutomatic) return;
            var failed = job.State == IndexingJobState.Failed;
            // The balloon is used only while the tray icon is visible, that is while the window is
            // hidden; otherwise a message box owned by this window appears, with an error icon for
            // failed jobs.
            if (_trayIcon?.Visible == true)
                _trayIcon.ShowBalloonTip(5000, job.IndexName, job.StatusMessage,
                    failed ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Info);
            else
                ThemedMessageBox.Show(this, job.StatusMessage, job.IndexName, MessageBoxButton.OK,
                    failed ? MessageBoxImage.Error : MessageBoxImage.Information);
        });

        // ---- Sonuç sütunları (UserSettings.ResultColumns; görünüm ayarları canlı önizler) ----

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change to ResultColumns rebuilds the grid, and the rebuild is queued on the
            // dispatcher because the change may come from another thread.
            if (e.PropertyName == nameof(UserSettings.ResultColumns))
                Dispatcher.BeginInvoke(BuildColumns);
        }

        private void BuildColumns()
        {
            // The file name column always comes first, ahead of the chosen columns; choices
            // yielding the keys Size and Author give the columns file name, Size, Author.
            var keys = new[] { ResultColumnChoice.FileNameKey }
                .Concat(ResultColumnChoice.FromKeys(_settings.ResultColumns).Select(c => c.Key))
                .ToList();
            // In that example _loadsMetadata becomes true because Author is a metadata column, and
            // LoadingRow then requests metadata for each row as it loads.
            _loadsMetadata = keys.Any(MetadataColumns.Contains);

            ResultsGrid.Columns.Clear();
            foreach (var key in keys)
            {
                var binding = new Binding(key);
                // "g" shows a date with a short time, and "N0" shows the size with group
                // separators and no decimals.
                if (key is "ModificationDate" or "CreationDate") binding.StringFormat = "g";
                else if (key == "Size") binding.StringFormat = "N0";
                // SortMemberPath sorts on the bound value itself, not on the formatted text.
                ResultsGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = ResultColumnChoice.HeaderOf(key),
                    Binding = binding,
                    SortMemberPath = key
                });
            }
        }

        private void ResultsGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            // Yazar ve oluşturma tarihi yalnızca gösterilen satırlar için, gerektiğinde okunur.
            if (_loadsMetadata && e.Row.Item is SearchResult result)
                FileMetadataLoader.Request(result);
        }

        private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked element is walked up to its row, so a double-click on a header or empty
            // space opens nothing.
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(ResultsGrid, d) is DataGridRow row
                && row.Item is SearchResult result)
                Vm?.OpenResult(result);
        }

        // ---- Arama kutusu ve öneriler ----

        private void QueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Vm == null) return;
            // Enter runs the search, Down moves into an open suggestion list, and Escape closes
            // the list without marking the key handled.
            if (e.Key == Key.Enter)
            {
                Vm.SearchCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Down && Vm.IsSuggestionOpen && SuggestionList.Items.Count > 0)
            {
                // The row container may not exist yet; in that case only the selection moves and
                // focus stays in the query box.
                SuggestionList.SelectedIndex = 0;
                (SuggestionList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Vm.IsSuggestionOpen = false;
            }
        }

        private void SuggestionList_MouseUp(object sender, MouseButtonEventArgs e) => ApplySelectedSuggestion();

        private void SuggestionList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplySelectedSuggestion();
                e.Handled = true;
            }
        }

        /// <summary>
        /// After the suggestion is applied, focus returns to the query box with the caret at the
        /// end so typing can continue.
        /// </summary>
        private void ApplySelectedSuggestion()
        {
            if (Vm == null || SuggestionList.SelectedItem is not string suggestion) return;
            Vm.ApplySuggestionCommand.Execute(suggestion);
            QueryBox.Focus();
            QueryBox.CaretIndex = QueryBox.Text.Length;
        }

        // ---- Menü ----

        /// <summary>Pencere zaten açıksa öne getirilir, değilse oluşturulup açılır.</summary>
        private static void ShowSingle<T>(Func<T> create) where T : Window
        {
            // Windows are matched by type, so there is at most one open window per type T opened
            // this way.
            var open = Application.Current.Windows.OfType<T>().FirstOrDefault();
            if (open != null)
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            IndexingJobWindows.ShowDetached(create());
        }

        /// <summary>Servislerden alınan pencereyi bu pencerenin iletişim kutusu olarak açar.</summary>
        private void ShowModal<T>() where T : Window
        {
            // The window comes from the service container, is owned by this window and blocks it
            // until it closes.
            var window = Services.GetRequiredService<T>();
            window.Owner = this;
            window.ShowDialog();
        }

        /// <summary>
        /// Unlike ShowSingle, each click asks the container for a window again, with no check for
        /// one already open.
        /// </summary>
        private void NewIndex_Click(object sender, RoutedEventArgs e) =>
            IndexingJobWindows.ShowDetached(Services.GetRequiredService<IndexCreationWindow>());

        private void JobsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // SubmenuOpened also bubbles up from nested submenus; only the opening of JobsMenu
            // itself rebuilds the list.
            if (!ReferenceEquals(e.OriginalSource, JobsMenu)) return;
            // The items are rebuilt on each opening so they reflect the current jobs, with a
            // disabled placeholder when there are none.
            JobsMenu.Items.Clear();
            var jobs = Services.GetRequiredService<IndexingJobService>().Jobs;
            foreach (var job in jobs)
            {
                // A job for an index named Docs whose kind is Create and whose state is Failed is
                // listed as "Docs (Create, Failed)".
                var item = new MenuItem { Header = $"{job.IndexName} ({job.Kind}, {job.State})" };
                // The foreach variable is fresh on each pass, so each item opens its own job.
                item.Click += (_, _) => IndexingJobWindows.Show(job);
                JobsMenu.Items.Add(item);
            }
            if (JobsMenu.Items.Count == 0)
                JobsMenu.Items.Add(new MenuItem { Header = Loc.T("Main_NoJobs"), IsEnabled = false });
        }

        private void IndexManagement_Click(object sender, RoutedEventArgs e) =>
            ShowSingle(() => Services.GetRequiredService<IndexManagementWindow>());

        private void IndexSettings_Click(object sender, RoutedEventArgs e)
        {
            // Index settings need a selected index; without one an information message appears and
            // nothing opens.
            var index = Vm?.SelectedIndex;
            if (index == null)
            {
                ThemedMessageBox.Show(this, Loc.T("Main_SelectIndexFirst"), "Odak", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // This view model is built by hand because it takes the selected index along with the
            // services.
            var vm = new IndexSettingsViewModel(
                Services.GetRequiredService<IIndexService>(),
                Services.GetRequiredService<IndexSettingsService>(),
                Services.GetRequiredService<IndexingJobService>(),
                index);
            IndexingJobWindows.ShowDetached(new IndexSettingsWindow(vm));
        }

        /// <summary>
        /// These tool windows are constructed directly rather than resolved from the service
        /// container.
        /// </summary>
        private void Ocr_Click(object sender, RoutedEventArgs e) => ShowSingle(() => new OcrWindow());

        private void Asr_Click(object sender, RoutedEventArgs e) => ShowSingle(() => new AsrWindow());

        private void FileAnalysis_Click(object sender, RoutedEventArgs e) => ShowSingle(() => new FileAnalysisWindow());

        private void Settings_Click(object sender, RoutedEventArgs e) => ShowModal<SettingsWindow>();

        private void ViewSettings_Click(object sender, RoutedEventArgs e) => ShowModal<ViewSettingsWindow>();

        private void Help_Click(object sender, RoutedEventArgs e) =>
            ShowSingle(() => Services.GetRequiredService<HelpWindow>());

        /// <summary>
        /// The subscription window is also built directly, owned by this window and shown modally.
        /// </summary>
        private void Subscription_Click(object sender, RoutedEventArgs e) =>
            new SubscriptionWindow { Owner = this }.ShowDialog();

        private void About_Click(object sender, RoutedEventArgs e) => ShowModal<AboutWindow>();
    }
}
