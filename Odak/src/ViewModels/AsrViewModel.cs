/*
 * Backs a speech-to-text window. It keeps a list of media files and transcribes them one after
 * another through AsrService. Results are not stored as the editor's text directly: they are
 * pushed to the view through editor events. The same class runs microphone dictation, converts the
 * current file with MediaConverter, and exports text, Word and SRT files. IsProcessing and the
 * shared _cts gate batch work and conversion, while service events and a timer feed the progress
 * properties on the dispatcher. The constructor subscribes to AsrService events, and Cleanup must
 * be called to cancel work and unsubscribe.
 */
using Microsoft.Win32;
using Odak.Asr;
using Odak.Common;
using Odak.Configuration;
using Odak.Localization;
using Odak.Models;
using Odak.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Odak.ViewModels
{
	public class AsrViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Extensions accepted when paths are dropped on the window. The comparer ignores case, so
		/// ".MP3" and ".mp3" both match.
		/// </summary>
		private static readonly HashSet<string> AsrDropExtensions = new HashSet<string>(Odak.Common.FileTypeHelper.AsrSupportedExtensions, StringComparer.OrdinalIgnoreCase);

		public ObservableCollection<AsrMediaItemViewModel> MediaItems { get; } = new ObservableCollection<AsrMediaItemViewModel>();

		/// <summary>
		/// Beam size choices offered to the settings UI. This class does not check the chosen value
		/// against the list.
		/// </summary>
		public List<int> BeamSizes { get; } = new List<int> { 1, 2, 3, 5, 8, 10 };

		private ICommand _saveAsMediaCommand;

		public ICommand SaveAsMediaCommand
		{
			get
			{
				// Created on first use. The command parameter is the format key string that
				// MediaConverter.Find resolves, and CanSaveAsMedia decides whether the command is
				// enabled for that key.
				return _saveAsMediaCommand ?? (_saveAsMediaCommand = new RelayCommand(async (object p) => await SaveAsMediaAsync(p as string), CanSaveAsMedia));
			}
		}

		/// <summary>
		/// The file that conversion acts on: the selected item, else the first item, or null when
		/// the list is empty.
		/// </summary>
		private AsrMediaItemViewModel ConvertSource => SelectedMediaItem ?? MediaItems.FirstOrDefault();

		/// <summary>
		/// Owner for conversion dialogs: the active AsrWindow first, then any AsrWindow, otherwise
		/// null.
		/// </summary>
		private static Window AsrOwnerWindow => Application.Current?.Windows.OfType<Odak.Views.AsrWindow>().FirstOrDefault((Odak.Views.AsrWindow w) => w.IsActive) ?? Application.Current?.Windows.OfType<Odak.Views.AsrWindow>().FirstOrDefault();

		/// <summary>
		/// Enabled only when idle, a source exists and the key resolves to a format. For a video
		/// target the source must not be audio by extension, so a video key with "a.mp3" as source
		/// gives false.
		/// </summary>
		private bool CanSaveAsMedia(object p)
		{
			if (!IsProcessing && ConvertSource != null)
			{
				MediaFormat mediaFormat = MediaConverter.Find(p as string);
				if (mediaFormat != null)
				{
					if (mediaFormat.IsVideo)
					{
						return !IsAudioFile(ConvertSource.FilePath);
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Steps run in order: resolve format and source, check the file still exists, ask for
		/// quality on lossy formats, pick an output path and refuse the source path itself. Then
		/// the conversion runs on a worker thread behind a progress dialog.
		/// </summary>
		private async Task SaveAsMediaAsync(string key)
		{
			MediaFormat format = MediaConverter.Find(key);
			AsrMediaItemViewModel source = ConvertSource;
			if (format == null || source == null)
			{
				return;
			}
			if (!File.Exists(source.FilePath))
			{
				ThemedMessageBox.Show(Loc.T("Media_SourceMissing"), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			// Lossless formats skip the quality dialog and reuse the last quality chosen.
			MediaQuality quality = _mediaQuality;
			if (!format.Lossless)
			{
				Odak.Views.FormDialog dlg = new Odak.Views.FormDialog(AsrOwnerWindow, Loc.T("Media_SaveAsTitle"), Loc.F("Media_SaveAsHintFormat", source.FileName, Loc.T(format.NameKey)));
				var qualityCombo = dlg.AddCombo(Loc.T("Media_Compression"), new (MediaQuality, string)[3]
				{
					(MediaQuality.High, Loc.T("Media_QualityHigh")),
					(MediaQuality.Medium, Loc.T("Media_QualityMedium")),
					(MediaQuality.Low, Loc.T("Media_QualityLow"))
				}, _mediaQuality);
				if (!dlg.Show())
				{
					return;
				}
				quality = (MediaQuality)qualityCombo.SelectedValue;
				// The choice is kept only in a field for the next conversion. SaveSettings does
				// not write it.
				_mediaQuality = quality;
			}
			string containerLabel = Loc.T(format.NameKey);
			string initialName = Path.GetFileNameWithoutExtension(source.FilePath);
			SaveFileDialog sfd = new SaveFileDialog
			{
				Title = Loc.T("Media_SaveAsTitle"),
				Filter = containerLabel + " (*" + format.Extension + ")|*" + format.Extension,
				FileName = initialName + format.Extension,
				InitialDirectory = (Path.GetDirectoryName(source.FilePath) ?? string.Empty)
			};
			if (sfd.ShowDialog() != true)
			{
				return;
			}
			string output = sfd.FileName;
			// Full paths are compared ignoring case, so "C:\A\x.mp4" and "c:\a\X.MP4" count as the
			// same file and the input is never chosen as the output.
			if (string.Equals(Path.GetFullPath(output), Path.GetFullPath(source.FilePath), StringComparison.OrdinalIgnoreCase))
			{
				ThemedMessageBox.Show(Loc.T("Pdf_SameFile"), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			// Any earlier source is cancelled and handed to the helper, then replaced. The local
			// cts is what the dialog and finally block use, so they act on this run's source even
			// if _cts changes later.
			CancellationHelper.CancelAndDisposeLater(_cts, 5000);
			CancellationTokenSource cts = (_cts = new CancellationTokenSource());
			IsProcessing = true;
			StatusMessage = Loc.F("Media_ConvertingFormat", source.FileName, containerLabel);
			ProgressMax = 100;
			ProgressValue = 0;
			ProgressText = string.Empty;
			ProgressCounterText = string.Empty;
			ProgressPercentage = "%0";
			RemainingTime = "--:--:--";
			Stopwatch watch = Stopwatch.StartNew();
			// f is the fraction done, from 0 to 1. Remaining time is elapsed × (1 − f) / f, so 30
			// s at f = 0.25 gives 90 s. It is only shown after 1% and 1.5 s, which avoids huge
			// early estimates.
			Progress<double> progress = new Progress<double>(delegate(double f)
			{
				int percent = (int)(f * 100.0);
				ProgressValue = percent;
				ProgressText = $"%{percent}";
				ProgressPercentage = $"%{percent}";
				ElapsedTime = TimeFormat.Short(watch.Elapsed);
				if (f > 0.01 && watch.Elapsed.TotalSeconds > 1.5)
				{
					RemainingTime = TimeFormat.Short(TimeSpan.FromSeconds(watch.Elapsed.TotalSeconds * (1.0 - f) / f));
				}
			});
			// The dialog's cancel action cancels the local source. Exceptions are swallowed
			// because the source may already be disposed when the dialog fires it.
			Odak.Views.ProgressDialog dialog = new Odak.Views.ProgressDialog(AsrOwnerWindow, Loc.T("Media_SaveAsTitle"), this, delegate
			{
				try
				{
					cts.Cancel();
				}
				catch
				{
				}
			});
			dialog.Show();
			try
			{
				// Task.Run keeps any synchronous start of the conversion off the UI thread.
				await Task.Run(() => MediaConverter.ConvertAsync(source.FilePath, output, format, quality, progress, cts.Token));
				ProgressValue = 100;
				ProgressPercentage = "%100";
				// The output size is read only after success. If the file cannot be read, the
				// general catch below reports it as a conversion failure.
				StatusMessage = Loc.F("Pdf_SavedFormat", Path.GetFileName(output), FormatFileSize(new FileInfo(output).Length));
				try
				{
					// Showing the file in Explorer is best effort; a failure is only logged.
					ExplorerHelper.ShowInFolder(output);
				}
				catch (Exception ex)
				{
					Log.Warning(ex, "Klasör açılamadı");
				}
			}
			catch (OperationCanceledException)
			{
				StatusMessage = Loc.T("Common_OperationCanceled");
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Medya dönüştürme hatası: {File}", source.FilePath);
				StatusMessage = Loc.F("Media_ConvertFailedFormat", ex.Message);
				ThemedMessageBox.Show(Loc.F("Media_ConvertFailedFormat", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			finally
			{
				dialog.Close();
				// The field is cleared only if no newer operation has replaced it. The local
				// source is disposed in every case.
				if (_cts == cts)
				{
					_cts = null;
				}
				cts.Dispose();
				IsProcessing = false;
				ProgressText = string.Empty;
				// Forces CanExecute to be checked again so the save and run commands re-enable
				// without waiting for UI input.
				CommandManager.InvalidateRequerySuggested();
			}
		}

		/// <summary>
		/// Uses 1024-based thresholds. For example, 2048 gives "2 KB", 1,572,864 gives "1.5 MB" and
		/// 3,221,225,472 gives "3.00 GB". The decimal separator follows the current culture.
		/// </summary>
		private static string FormatFileSize(long bytes)
		{
			if (bytes >= 1048576)
			{
				if (bytes >= 1073741824.0)
				{
					return $"{bytes / 1073741824.0:0.00} GB";
				}
				return $"{bytes / 1048576.0:0.0} MB";
			}
			if (bytes >= 1024)
			{
				return $"{bytes / 1024.0:0} KB";
			}
			return $"{bytes} B";
		}

		public IReadOnlyList<AsrLanguageOption> AvailableLanguages => AsrLanguageOption.AsrLanguages;

		public IReadOnlyList<int> DurationLimits => AsrSettings.DurationLimitOptions;

		/// <summary>
		/// Setting a value resets the preview flags and starts a preview refresh without awaiting
		/// it. RefreshPreviewAsync checks the selection again after frame extraction, so quick
		/// changes do not show an old frame.
		/// </summary>
		public AsrMediaItemViewModel SelectedMediaItem
		{
			get
			{
				return _selectedMediaItem;
			}
			set
			{
				_selectedMediaItem = value;
				PreviewIsAudio = false;
				IsMediaActive = false;
				OnPropertyChanged("SelectedMediaItem");
				OnPropertyChanged("SelectedMediaItem");
				RefreshPreviewAsync(value);
			}
		}

		/// <summary>
		/// The highlighted copy is rebuilt only while a search is active. With an empty search,
		/// HighlightedFullText keeps its last value.
		/// </summary>
		public string FullText
		{
			get
			{
				return _fullText;
			}
			set
			{
				_fullText = value;
				OnPropertyChanged("FullText");
				if (_resultSearchText.Length > 0)
				{
					RefreshHighlightedFullText();
				}
			}
		}

		/// <summary>
		/// Asks the view to replace the whole editor text.
		/// </summary>
		public event Action<string> EditorReplaceRequested;

		/// <summary>
		/// Asks the view to append one file's transcription, with a header for multi-file runs.
		/// </summary>
		public event Action<string> EditorAppendRequested;

		/// <summary>
		/// Carries provisional dictation text that a later commit supersedes.
		/// </summary>
		public event Action<string> EditorInterimRequested;

		/// <summary>
		/// Carries final dictation text. An empty string is sent when dictation ends.
		/// </summary>
		public event Action<string> EditorCommitRequested;

		/// <summary>
		/// The model is set before the view is told. When the view echoes the change back through
		/// OnEditorTextChanged, the texts are equal and nothing more happens.
		/// </summary>
		private void ReplaceEditorText(string text)
		{
			FullText = text;
			this.EditorReplaceRequested?.Invoke(text);
		}

		public static string FileHeaderText(string fileName)
		{
			return FileHeaderPrefix + fileName;
		}

		/// <summary>
		/// True only when the line starts with the prefix (ordinal comparison) and has at least one
		/// character after it, so a bare "■ " is not a header.
		/// </summary>
		public static bool IsFileHeaderLine(string line)
		{
			if (line.StartsWith(FileHeaderPrefix, StringComparison.Ordinal))
			{
				return line.Length > FileHeaderPrefix.Length;
			}
			return false;
		}

		/// <summary>
		/// Called by the view on each edit. The equality check breaks the echo loop with
		/// ReplaceEditorText, and the command requery refreshes the export buttons.
		/// </summary>
		public void OnEditorTextChanged(string text)
		{
			if (_fullText != text)
			{
				FullText = text;
				CommandManager.InvalidateRequerySuggested();
			}
		}

		public string HighlightedFullText
		{
			get
			{
				return _highlightedFullText;
			}
			private set
			{
				_highlightedFullText = value;
				OnPropertyChanged("HighlightedFullText");
			}
		}

		public string ResultSearchText
		{
			get
			{
				return _resultSearchText;
			}
			// Null becomes empty. The highlight is recomputed only when the normalized old and new
			// searches differ, so edits that normalize the same just raise the property change.
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (!(_resultSearchText == value))
				{
					bool searchChanged = MainViewModel.NormalizePreviewSearch(_resultSearchText) != MainViewModel.NormalizePreviewSearch(value);
					_resultSearchText = value;
					OnPropertyChanged("ResultSearchText");
					if (searchChanged)
					{
						RefreshHighlightedFullText();
					}
				}
			}
		}

		/// <summary>
		/// The full text with each hit of the search text wrapped in \u0001 … \u0002, the marks the
		/// highlight converter shows.
		/// </summary>
		private void RefreshHighlightedFullText()
		{
			HighlightedFullText = MainViewModel.MarkHits(_fullText, _resultSearchText);
		}

		public ICommand ClearResultSearchCommand { get; }

		public bool PreviewIsAudio
		{
			get
			{
				return _previewIsAudio;
			}
			set
			{
				_previewIsAudio = value;
				OnPropertyChanged("PreviewIsAudio");
			}
		}

		public ImageSource PreviewThumbnail
		{
			get
			{
				return _previewThumbnail;
			}
			set
			{
				_previewThumbnail = value;
				OnPropertyChanged("PreviewThumbnail");
			}
		}

		public bool IsMediaActive
		{
			get
			{
				return _isMediaActive;
			}
			set
			{
				_isMediaActive = value;
				OnPropertyChanged("IsMediaActive");
			}
		}

		public AsrSettings AsrSettings
		{
			get
			{
				return _asrSettings;
			}
			set
			{
				_asrSettings = value;
				OnPropertyChanged("AsrSettings");
			}
		}

		/// <summary>
		/// _selectedFilePaths is kept in step with MediaItems by load, remove and clear.
		/// </summary>
		public bool HasFiles => _selectedFilePaths.Any();

		/// <summary>
		/// No files gives the localized "not selected" text, one file gives its name, and more
		/// gives a count format.
		/// </summary>
		public string FileName
		{
			get
			{
				if (_selectedFilePaths.Count <= 1)
				{
					if (_selectedFilePaths.Count != 1)
					{
						return Loc.T("Asr_FileNotSelected");
					}
					return Path.GetFileName(_selectedFilePaths[0]);
				}
				return Loc.F("Asr_FilesSelectedFormat", _selectedFilePaths.Count);
			}
		}

		/// <summary>
		/// Only a real change raises events. Many commands' CanExecute read this flag, so a change
		/// also forces a requery.
		/// </summary>
		public bool IsProcessing
		{
			get
			{
				return _isProcessing;
			}
			set
			{
				if (_isProcessing != value)
				{
					_isProcessing = value;
					OnPropertyChanged("IsProcessing");
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		public string StatusMessage
		{
			get
			{
				return _statusMessage;
			}
			set
			{
				_statusMessage = value;
				OnPropertyChanged("StatusMessage");
			}
		}

		public int ProgressValue
		{
			get
			{
				return _progressValue;
			}
			set
			{
				_progressValue = value;
				OnPropertyChanged("ProgressValue");
			}
		}

		public int ProgressMax
		{
			get
			{
				return _progressMax;
			}
			set
			{
				_progressMax = value;
				OnPropertyChanged("ProgressMax");
			}
		}

		public string ProgressText
		{
			get
			{
				return _progressText;
			}
			set
			{
				_progressText = value;
				OnPropertyChanged("ProgressText");
			}
		}

		public ICommand SelectFileCommand { get; }

		public ICommand RunTranscribeCommand { get; }

		public ICommand CancelCommand { get; }

		public ICommand CopyAllTextCommand { get; }

		public ICommand ExportToTextCommand { get; }

		public ICommand ExportToWordCommand { get; }

		public ICommand ExportToSrtCommand { get; }

		public ICommand ResetSettingsCommand { get; }

		public ICommand ClearCommand { get; }

		public ICommand ToggleDictationCommand { get; }

		public ICommand RemoveMediaItemCommand { get; }

		public bool IsDictating
		{
			get
			{
				return _isDictating;
			}
			private set
			{
				if (_isDictating != value)
				{
					_isDictating = value;
					OnPropertyChanged("IsDictating");
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		public double MicLevel
		{
			get
			{
				return _micLevel;
			}
			private set
			{
				_micLevel = value;
				OnPropertyChanged("MicLevel");
			}
		}

		/// <summary>
		/// Runs only once: the flag is set before the task starts, so repeated calls do not start
		/// more warm-ups. A failed warm-up is ignored and the flag stays set.
		/// </summary>
		public void PrimeEngineInBackground()
		{
			if (_enginePrimed)
			{
				return;
			}
			_enginePrimed = true;
			Task.Run(async () =>
			{
				try
				{
					await _asrService.WarmUpEngineAsync(AsrSettings).ConfigureAwait(continueOnCapturedContext: false);
				}
				catch
				{
				}
			});
		}

		private MediaQuality _mediaQuality = MediaQuality.Medium;

		private string _fullText = string.Empty;

		private string _highlightedFullText = string.Empty;

		private string _resultSearchText = string.Empty;

		private string _currentFileLabel = string.Empty;

		private AsrSettings _asrSettings = AsrSettings.CreateDefault();

		/// <summary>
		/// Paths in load order. Adding and removing compare them ignoring case.
		/// </summary>
		private List<string> _selectedFilePaths = new List<string>();

		private string _statusMessage = Loc.T("Asr_StatusReady");

		private int _progressMax = 100;

		private string _progressText = string.Empty;

		/// <summary>
		/// Times batch transcription for ElapsedTime and RemainingTime. Conversion uses its own
		/// local stopwatch instead.
		/// </summary>
		private readonly Stopwatch _progressStopwatch = new Stopwatch();

		private string _elapsedTime = "00:00:00";

		private string _remainingTime = "--:--:--";

		private string _progressCounterText = string.Empty;

		private string _progressPercentage = "%0";

		/// <summary>
		/// Extensions treated as audio-only. They choose the audio preview and block video
		/// conversion targets.
		/// </summary>
		private static readonly string[] _audioExts = new string[8] { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".aac", ".opus", ".wma" };

		private readonly AsrService _asrService;

		private bool _enginePrimed;

		private readonly UserSettingsService _userSettingsService;

		private AsrMediaItemViewModel _selectedMediaItem;

		public const string FileHeaderPrefix = "■ ";

		private bool _previewIsAudio;

		private ImageSource _previewThumbnail;

		private bool _isMediaActive;

		/// <summary>
		/// Temporary frame image from the last preview, deleted on the next refresh.
		/// </summary>
		private string _lastThumbPath;

		private bool _isProcessing;

		private int _progressValue;

		/// <summary>
		/// _totalFiles, _completedFiles and _currentFileRatio together give the overall fraction
		/// (done + current) / total.
		/// </summary>
		private int _totalFiles;

		private int _completedFiles;

		private double _currentFileRatio;

		/// <summary>
		/// Shared by transcription and conversion; CancelCommand cancels whichever is running.
		/// </summary>
		private CancellationTokenSource _cts;

		private DictationService _dictation;

		private CancellationTokenSource _dictationCts;

		private bool _isDictating;

		private double _micLevel;

		/// <summary>
		/// Kept in fields so Cleanup can unsubscribe the same delegate instances.
		/// </summary>
		private readonly Action<string> _statusHandler;

		private readonly Action<double> _progressHandler;

		private DispatcherTimer _progressTimer;

		private bool _pushToTalk;

		/// <summary>
		/// The last-used settings are cloned, so edits in the window do not change the stored
		/// object until SaveSettings runs.
		/// </summary>
		public AsrViewModel(AsrService asrService, UserSettingsService userSettingsService)
		{
			_asrService = asrService ?? throw new ArgumentNullException("asrService");
			_userSettingsService = userSettingsService ?? throw new ArgumentNullException("userSettingsService");
			AsrSettings asrSettings = _userSettingsService.Settings.LastUsedAsrWindowSettings;
			_asrSettings = ((asrSettings != null) ? asrSettings.Clone() : AsrSettings.CreateDefault());
			// Service events may arrive off the UI thread, so they are posted to the dispatcher.
			// During a batch, the message gets the file label as a prefix, for example "a.mp3
			// (1/3) — msg".
			_statusHandler = delegate(string msg)
			{
				Application.Current?.Dispatcher.InvokeAsync(() => StatusMessage = (string.IsNullOrEmpty(_currentFileLabel) ? msg : (_currentFileLabel + " — " + msg)));
			};
			_progressHandler = delegate(double ratio)
			{
				Application.Current?.Dispatcher.InvokeAsync(delegate
				{
					// Clamps the ratio to [0, 1]: −0.2 becomes 0 and 1.3 becomes 1.
					_currentFileRatio = ((!(ratio < 0.0)) ? ((ratio > 1.0) ? 1.0 : ratio) : 0.0);
					UpdateOverallProgress();
				});
			};
			_asrService.StatusReported += _statusHandler;
			_asrService.ProgressReported += _progressHandler;
			MediaItems.CollectionChanged += delegate
			{
				CommandManager.InvalidateRequerySuggested();
			};
			SelectFileCommand = new RelayCommand(delegate
			{
				SelectFile();
			}, (object _) => !IsProcessing);
			// Removes the item from both lists. If it was selected, the item now at the same
			// index, or else the last item, is selected; removing index 2 of 3 selects new index
			// 1.
			RemoveMediaItemCommand = new RelayCommand(delegate(object p)
			{
				if (p is AsrMediaItemViewModel asrMediaItemViewModel)
				{
					bool wasSelected = asrMediaItemViewModel == SelectedMediaItem;
					int index = MediaItems.IndexOf(asrMediaItemViewModel);
					MediaItems.Remove(asrMediaItemViewModel);
					_selectedFilePaths.RemoveAll((string x) => string.Equals(x, asrMediaItemViewModel.FilePath, StringComparison.OrdinalIgnoreCase));
					if (wasSelected)
					{
						SelectedMediaItem = ((MediaItems.Count == 0) ? null : MediaItems[Math.Min(index, MediaItems.Count - 1)]);
					}
					OnPropertyChanged("FileName");
					OnPropertyChanged("HasFiles");
					StatusMessage = Loc.F("Asr_FilesLoadedFormat", MediaItems.Count);
					CommandManager.InvalidateRequerySuggested();
				}
			}, (object _) => !IsProcessing);
			// Needs an idle state, no dictation and at least one item.
			RunTranscribeCommand = new RelayCommand(async delegate
			{
				await RunTranscribeAsync();
			}, (object _) => !IsProcessing && !IsDictating && MediaItems.Count > 0);
			ToggleDictationCommand = new RelayCommand(async delegate
			{
				await ToggleDictationAsync();
			}, (object _) => !IsProcessing);
			CancelCommand = new RelayCommand(delegate
			{
				_cts?.Cancel();
			}, (object _) => IsProcessing);
			// Clipboard errors are ignored and no status is shown for them.
			CopyAllTextCommand = new RelayCommand(delegate
			{
				try
				{
					if (!string.IsNullOrEmpty(FullText))
					{
						Clipboard.SetText(FullText);
						StatusMessage = Loc.T("Asr_CopySuccess");
					}
				}
				catch
				{
				}
			});
			ClearResultSearchCommand = new RelayCommand(delegate
			{
				ResultSearchText = string.Empty;
			});
			ExportToTextCommand = new RelayCommand(delegate
			{
				ExportToText();
			}, (object _) => !string.IsNullOrEmpty(FullText));
			ExportToWordCommand = new RelayCommand(delegate
			{
				ExportToWord();
			}, (object _) => !string.IsNullOrEmpty(FullText));
			// Enabled when any item has segments, regardless of the editor text.
			ExportToSrtCommand = new RelayCommand(delegate
			{
				ExportToSrt();
			}, (object _) => MediaItems.Any((AsrMediaItemViewModel m) => m.Segments.Count > 0));
			ResetSettingsCommand = new RelayCommand(delegate
			{
				if (ThemedMessageBox.Show(Loc.T("Asr_ResetConfirm"), Loc.T("Asr_ResetTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					AsrSettings = AsrSettings.CreateDefault();
					SaveSettings();
					StatusMessage = Loc.T("Asr_SettingsReset");
				}
			});
			// Resets the list, the editor text (through the replace event), the preview and the
			// progress.
			ClearCommand = new RelayCommand(delegate
			{
				MediaItems.Clear();
				_selectedFilePaths.Clear();
				ReplaceEditorText(string.Empty);
				SelectedMediaItem = null;
				PreviewIsAudio = false;
				IsMediaActive = false;
				PreviewThumbnail = null;
				ProgressValue = 0;
				ProgressText = string.Empty;
				OnPropertyChanged("FileName");
				OnPropertyChanged("HasFiles");
				StatusMessage = Loc.T("Asr_Cleared");
			});
		}

		private void SelectFile()
		{
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Title = Loc.T("Asr_SelectFilesTitle"),
				Filter = Loc.T("Asr_FileFilterAll") + "|" + Loc.T("Asr_FileFilterAudio") + "|" + Loc.T("Asr_FileFilterVideo"),
				Multiselect = true
			};
			if (openFileDialog.ShowDialog() == true)
			{
				// Loading is not awaited; LoadFilesAsync itself ignores calls made while
				// processing.
				_ = LoadFilesAsync(openFileDialog.FileNames);
			}
		}

		/// <summary>
		/// Ignored while processing. Paths are expanded against the accepted extensions on a worker
		/// thread; if nothing remains, only a status message is shown.
		/// </summary>
		public async Task LoadDroppedFilesAsync(string[] paths)
		{
			if (IsProcessing)
			{
				return;
			}
			List<string> expanded = await Task.Run(() => DropFileHelper.Expand(paths, AsrDropExtensions));
			if (expanded.Count == 0)
			{
				StatusMessage = Loc.T("Common_DropNoSupportedFiles");
			}
			else
			{
				await LoadFilesAsync(expanded);
			}
		}

		private async Task LoadFilesAsync(IEnumerable<string> paths)
		{
			if (IsProcessing)
			{
				return;
			}
			// known.Add returns false for repeats, so only paths that are new and not repeated in
			// the input remain. For example, [a, A, b] with a already loaded gives [b].
			HashSet<string> known = new HashSet<string>(_selectedFilePaths, StringComparer.OrdinalIgnoreCase);
			List<string> newPaths = paths.Where(known.Add).ToList();
			if (newPaths.Count == 0)
			{
				return;
			}
			// In trial mode, free slots are the limit minus the loaded count, never below 0. With
			// limit 3, 2 loaded and 4 new, the message is shown and 1 path is kept.
			if (App.CurrentLimits.IsTrialMode)
			{
				int limit = App.CurrentLimits.AsrMaxFilesPerSession;
				int freeSlots = Math.Max(0, limit - _selectedFilePaths.Count);
				if (newPaths.Count > freeSlots)
				{
					ThemedMessageBox.Show(Loc.F("Asr_TrialFileLimitMessageFormat", limit), Loc.T("Asr_TrialVersionTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
					newPaths = newPaths.Take(freeSlots).ToList();
				}
				if (newPaths.Count == 0)
				{
					return;
				}
			}
			// Sizes are read on a worker thread. An unreadable file gets 0, which FormatSize shows
			// as "-".
			List<long> sizes = await Task.Run(() => newPaths.Select(delegate(string p)
			{
				try
				{
					return new FileInfo(p).Length;
				}
				catch
				{
					return 0L;
				}
			}).ToList());
			// An existing selection is kept; the first item is selected only if nothing was
			// selected before.
			bool hadSelection = SelectedMediaItem != null;
			for (int i = 0; i < newPaths.Count; i++)
			{
				_selectedFilePaths.Add(newPaths[i]);
				MediaItems.Add(new AsrMediaItemViewModel
				{
					FilePath = newPaths[i],
					FileName = Path.GetFileName(newPaths[i]),
					FileSizeText = FormatSize(sizes[i]),
					StatusText = Loc.T("Asr_StatusWaiting")
				});
			}
			if (!hadSelection)
			{
				SelectedMediaItem = MediaItems.FirstOrDefault();
			}
			OnPropertyChanged("FileName");
			OnPropertyChanged("HasFiles");
			StatusMessage = Loc.F("Asr_FilesLoadedFormat", MediaItems.Count);
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Transcribes every item in order and appends each result to the editor. Cancellation
		/// stops the whole batch, but an error in one file only marks that item.
		/// </summary>
		private async Task RunTranscribeAsync()
		{
			if (MediaItems.Count == 0)
			{
				return;
			}
			// The command allows a run only when idle, so _cts is set fresh here.
			_cts = new CancellationTokenSource();
			CancellationToken ct = _cts.Token;
			SaveSettings();
			IsProcessing = true;
			StatusMessage = Loc.T("Asr_TranscriptionStarting");
			ProgressMax = 100;
			ProgressValue = 0;
			ProgressText = "";
			_totalFiles = MediaItems.Count;
			_completedFiles = 0;
			_currentFileRatio = 0.0;
			StartProgressTimer();
			try
			{
				bool durationWarningShown = false;
				// Trial pre-pass: a duration check runs on each item, and the warning appears at
				// most once, for the first item over 60 seconds.
				foreach (AsrMediaItemViewModel item in MediaItems.ToList())
				{
					if (App.CurrentLimits.IsTrialMode && await _asrService.GetMediaDurationAsync(item.FilePath, ct) > 60.0 && !durationWarningShown)
					{
						durationWarningShown = true;
						await Application.Current.Dispatcher.InvokeAsync(() => ThemedMessageBox.Show(Loc.F("Asr_TrialDurationWarningFormat", item.FileName), Loc.T("Asr_TrialDurationTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk));
					}
				}
				int maxDur = AsrSettings.MaxDurationSeconds;
				if (App.CurrentLimits.IsTrialMode)
				{
					int trialMaxSeconds = App.CurrentLimits.AsrMaxDurationSeconds;
					// A setting of 0 is replaced by the trial maximum, and any other value is
					// capped by it. With a trial maximum of 120, 0 gives 120, 300 gives 120 and 60
					// stays 60.
					maxDur = ((maxDur == 0) ? trialMaxSeconds : Math.Min(maxDur, trialMaxSeconds));
				}
				// A snapshot, so the loop does not depend on the live collection.
				List<AsrMediaItemViewModel> items = MediaItems.ToList();
				for (int i = 0; i < items.Count; i++)
				{
					AsrMediaItemViewModel item = items[i];
					ct.ThrowIfCancellationRequested();
					_currentFileRatio = 0.0;
					_currentFileLabel = $"{item.FileName} ({_completedFiles + 1}/{_totalFiles})";
					item.StatusText = Loc.T("Asr_ItemProcessing");
					StatusMessage = Loc.F("Asr_ItemProcessingFormat", _currentFileLabel);
					try
					{
						// Transcription of this item starts before the next item's audio is
						// prefetched, so the two overlap.
						Task<List<AsrSegment>> task = _asrService.TranscribeAsync(item.FilePath, AsrSettings, ct, maxDur);
						if (i + 1 < items.Count)
						{
							_asrService.PrefetchAudio(items[i + 1].FilePath, AsrSettings, maxDur, ct);
						}
						// Resumes on the UI thread, since the item, its segments and the editor
						// events are bound to the UI.
						List<AsrSegment> segments = await task.ConfigureAwait(continueOnCapturedContext: true);
						item.Segments.Clear();
						StringBuilder sb = new StringBuilder();
						foreach (AsrSegment seg in segments)
						{
							item.Segments.Add(seg);
							if (!string.IsNullOrWhiteSpace(seg.Text))
							{
								// With WordTimestamps on, each line reads "[start - end] text".
								// Blank segments are still kept in Segments but left out of the
								// text.
								sb.AppendLine(AsrSettings.WordTimestamps ? $"[{seg.StartTimestamp} - {seg.EndTimestamp}] {seg.Text}" : seg.Text);
							}
						}
						item.FullText = sb.ToString();
						// Detected languages are ordered by total speech time, longest first. With
						// 40 s of one language and 10 s of another, the first is listed first,
						// using names from NameOf.
						List<string> languages = segments.Where((AsrSegment s) => !string.IsNullOrEmpty(s.Language)).GroupBy((AsrSegment s) => s.Language).OrderByDescending((IGrouping<string, AsrSegment> g) => g.Sum((AsrSegment s) => s.End - s.Start))
							.Select((IGrouping<string, AsrSegment> g) => AsrLanguageOption.NameOf(g.Key))
							.ToList();
						item.StatusText = ((languages.Count > 0) ? Loc.F("Asr_ItemDoneLangFormat", segments.Count, string.Join(", ", languages)) : Loc.F("Asr_ItemDoneFormat", segments.Count));
						string text = item.FullText;
						if (_totalFiles > 1)
						{
							// In multi-file runs each result starts with a header line that
							// ExportToWord recognizes. A leading newline separates it from earlier
							// text, except for the first file when the editor is empty.
							text = ((_completedFiles > 0 || !string.IsNullOrWhiteSpace(FullText)) ? Environment.NewLine : string.Empty) + FileHeaderText(item.FileName) + Environment.NewLine + item.FullText;
						}
						try
						{
							// A failure in the editor is logged and does not mark the item as
							// failed.
							this.EditorAppendRequested?.Invoke(text);
						}
						catch (Exception ex)
						{
							Log.Error(ex, "ASR: sonuç editöre eklenemedi. {File}", item.FilePath);
						}
					}
					catch (OperationCanceledException)
					{
						item.StatusText = Loc.T("Asr_ItemCanceled");
						// Rethrown so the outer catch ends the whole batch.
						throw;
					}
					catch (Exception ex)
					{
						Log.Error(ex, "ASR: dosya işlenemedi. {File}", item.FilePath);
						item.StatusText = Loc.T("Asr_ItemError");
						StatusMessage = Loc.F("Asr_ItemErrorFormat", item.FileName, ex.Message);
					}
					// The counter moves even after a failed file, so progress still reaches 100%.
					_completedFiles++;
					_currentFileRatio = 0.0;
					UpdateOverallProgress();
				}
				StatusMessage = Loc.T("Asr_TranscriptionCompleted");
				ProgressText = Loc.T("Common_Done");
				ProgressValue = 100;
			}
			catch (OperationCanceledException)
			{
				StatusMessage = Loc.T("Asr_Canceled");
			}
			catch (Exception ex)
			{
				Log.Error(ex, "ASR: analiz durdu.");
				StatusMessage = Loc.F("Asr_ErrorFormat", ex.Message);
			}
			finally
			{
				// Prefetched audio is dropped, the label is cleared, and the timer is stopped with
				// a final timing update. The source is passed to CancelAndDisposeLater and the
				// field is cleared.
				_asrService.DiscardPrefetched();
				_currentFileLabel = string.Empty;
				IsProcessing = false;
				StopProgressTimer();
				CancellationHelper.CancelAndDisposeLater(_cts, 5000);
				_cts = null;
				CommandManager.InvalidateRequerySuggested();
			}
		}

		/// <summary>
		/// The stopwatch is restarted. The timer is created once and reused; the handler is removed
		/// before it is added so repeated starts do not attach it twice.
		/// </summary>
		private void StartProgressTimer()
		{
			_progressStopwatch.Restart();
			if (_progressTimer == null)
			{
				_progressTimer = new DispatcherTimer
				{
					Interval = TimeSpan.FromMilliseconds(500.0)
				};
			}
			_progressTimer.Tick -= ProgressTimer_Tick;
			_progressTimer.Tick += ProgressTimer_Tick;
			ElapsedTime = "00:00:00";
			RemainingTime = "--:--:--";
			ProgressCounterText = $"0/{_totalFiles}";
			ProgressPercentage = "%0";
			_progressTimer.Start();
		}

		/// <summary>
		/// Stopping is followed by one last timing update, so the shown elapsed time matches the
		/// stopped stopwatch.
		/// </summary>
		private void StopProgressTimer()
		{
			try
			{
				_progressTimer?.Stop();
			}
			catch
			{
			}
			_progressStopwatch.Stop();
			UpdateProgressTiming();
		}

		private void ProgressTimer_Tick(object sender, EventArgs e)
		{
			UpdateProgressTiming();
		}

		/// <summary>
		/// Remaining time is elapsed / fraction − elapsed. With 2 of 4 files done plus half of the
		/// third, the fraction is 0.625, so at 50 s elapsed it shows 80 − 50 = 30 s. Nothing is
		/// shown below 0.1% or before 1.5 s, and estimates over a day show as zero.
		/// </summary>
		private void UpdateProgressTiming()
		{
			ElapsedTime = FormatDuration(_progressStopwatch.Elapsed);
			if (_totalFiles <= 0)
			{
				RemainingTime = "--:--:--";
				return;
			}
			double fraction = (_completedFiles + _currentFileRatio) / _totalFiles;
			if (fraction <= 0.001 || _progressStopwatch.Elapsed.TotalSeconds < 1.5)
			{
				RemainingTime = "--:--:--";
				return;
			}
			double remainingSeconds = _progressStopwatch.Elapsed.TotalSeconds / fraction - _progressStopwatch.Elapsed.TotalSeconds;
			if (remainingSeconds < 0.0)
			{
				remainingSeconds = 0.0;
			}
			if (remainingSeconds > TimeSpan.FromDays(1.0).TotalSeconds)
			{
				remainingSeconds = 0.0;
			}
			RemainingTime = FormatDuration(TimeSpan.FromSeconds(remainingSeconds));
		}

		private static string FormatDuration(TimeSpan ts)
		{
			return TimeFormat.Short(ts);
		}

		/// <summary>
		/// The percent is truncated: 1 file done plus 0.37 of the next, out of 3, gives 0.4566,
		/// which shows as 45.
		/// </summary>
		private void UpdateOverallProgress()
		{
			if (_totalFiles <= 0)
			{
				ProgressValue = 0;
				return;
			}
			double fraction = (_completedFiles + _currentFileRatio) / _totalFiles;
			if (fraction < 0.0)
			{
				fraction = 0.0;
			}
			if (fraction > 1.0)
			{
				fraction = 1.0;
			}
			ProgressValue = (int)(fraction * 100.0);
			ProgressText = $"%{ProgressValue}";
			ProgressPercentage = $"%{ProgressValue}";
			ProgressCounterText = $"{_completedFiles}/{_totalFiles}";
		}

		/// <summary>
		/// Writes the editor text with Encoding.UTF8, which includes a byte-order mark.
		/// </summary>
		private void ExportToText()
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				Title = Loc.T("Asr_SaveAsTextTitle"),
				Filter = Loc.T("Asr_SaveAsTextFilter"),
				FileName = $"ASR_Sonuc_{DateTime.Now:yyyyMMdd_HHmm}.txt"
			};
			if (saveFileDialog.ShowDialog() != true)
			{
				return;
			}
			try
			{
				File.WriteAllText(saveFileDialog.FileName, FullText, Encoding.UTF8);
				ThemedMessageBox.Show(Loc.T("Asr_SaveSuccess"), Loc.T("Asr_SaveSuccessTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
			catch (Exception ex)
			{
				ThemedMessageBox.Show(Loc.F("Asr_SaveFailedFormat", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Builds a minimal package with a main part plus empty styles and settings parts.
		/// </summary>
		private void ExportToWord()
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				Title = Loc.T("Asr_SaveAsWordTitle"),
				Filter = Loc.T("Asr_SaveAsWordFilter"),
				FileName = $"ASR_Sonuc_{DateTime.Now:yyyyMMdd_HHmm}.docx"
			};
			bool? dialogResult = saveFileDialog.ShowDialog();
			if (!dialogResult.HasValue || !dialogResult.GetValueOrDefault())
			{
				return;
			}
			try
			{
				using DocumentFormat.OpenXml.Packaging.WordprocessingDocument wordprocessingDocument = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(saveFileDialog.FileName, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
				DocumentFormat.OpenXml.Packaging.MainDocumentPart mainDocumentPart = wordprocessingDocument.AddMainDocumentPart();
				mainDocumentPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
				DocumentFormat.OpenXml.Wordprocessing.Body body = mainDocumentPart.Document.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Body());
				mainDocumentPart.AddNewPart<DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart>().Styles = new DocumentFormat.OpenXml.Wordprocessing.Styles();
				mainDocumentPart.AddNewPart<DocumentFormat.OpenXml.Packaging.DocumentSettingsPart>().Settings = new DocumentFormat.OpenXml.Wordprocessing.Settings();
				// "\r\n" is listed first so a Windows line end is not split into two breaks.
				string[] lines = FullText.Split(new string[3] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
				DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph = null;
				int linesInParagraph = 0;
				foreach (string line in lines)
				{
					// A header becomes its own bold paragraph with the prefix removed. The size is
					// 26 half-points (13 pt), with 240 twentieths of a point (12 pt) before and
					// 120 (6 pt) after.
					if (IsFileHeaderLine(line))
					{
						body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.OpenXmlElement[1]
						{
							new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.OpenXmlElement[1]
							{
								new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
								{
									Before = "240",
									After = "120"
								}
							})
						}))
							.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.OpenXmlElement[1]
							{
								new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.OpenXmlElement[2]
								{
									new DocumentFormat.OpenXml.Wordprocessing.Bold(),
									new DocumentFormat.OpenXml.Wordprocessing.FontSize
									{
										Val = "26"
									}
								})
							}))
							.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(line.Substring(FileHeaderPrefix.Length))
							{
								Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
							});
						// Clearing the paragraph makes the next text line start a new one.
						paragraph = null;
						continue;
					}
					// Lines after the first in a paragraph are joined with line breaks, and a new
					// paragraph starts every 500 lines; 1200 lines give paragraphs of 500, 500 and
					// 200. Empty lines still add a run.
					if (paragraph == null || linesInParagraph >= 500)
					{
						paragraph = body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
						linesInParagraph = 0;
					}
					else
					{
						paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.OpenXmlElement[1]
						{
							new DocumentFormat.OpenXml.Wordprocessing.Break()
						}));
					}
					paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run()).AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text(line)
					{
						Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
					});
					linesInParagraph++;
				}
				ThemedMessageBox.Show(Loc.T("Asr_SaveSuccess"), Loc.T("Asr_SaveSuccessTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
			catch (Exception ex)
			{
				ThemedMessageBox.Show(Loc.F("Asr_SaveFailedFormat", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Cue numbers run on across all items and skip blank segments. Each cue uses its segment's
		/// own Start and End.
		/// </summary>
		private void ExportToSrt()
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				Title = Loc.T("Asr_SaveAsSrtTitle"),
				Filter = Loc.T("Asr_SaveAsSrtFilter"),
				FileName = $"ASR_Altyazi_{DateTime.Now:yyyyMMdd_HHmm}.srt"
			};
			if (saveFileDialog.ShowDialog() != true)
			{
				return;
			}
			try
			{
				StringBuilder stringBuilder = new StringBuilder();
				int cueNumber = 1;
				foreach (AsrMediaItemViewModel mediaItem in MediaItems)
				{
					foreach (AsrSegment segment in mediaItem.Segments)
					{
						if (!string.IsNullOrWhiteSpace(segment.Text))
						{
							stringBuilder.AppendLine(cueNumber.ToString());
							stringBuilder.AppendLine($"{SrtTime(segment.Start)} --> {SrtTime(segment.End)}");
							stringBuilder.AppendLine(segment.Text.Trim());
							stringBuilder.AppendLine();
							cueNumber++;
						}
					}
				}
				// Written as UTF-8 with no byte-order mark.
				File.WriteAllText(saveFileDialog.FileName, stringBuilder.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
				ThemedMessageBox.Show(Loc.T("Asr_SubtitleSaved"), Loc.T("Asr_SaveSuccessTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
			catch (Exception ex)
			{
				ThemedMessageBox.Show(Loc.F("Asr_SaveFailedFormat", ex.Message), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Negative values become 0. Hours come from TotalHours, so 3725.5 gives "01:02:05,500" and
		/// times over a day do not wrap.
		/// </summary>
		private static string SrtTime(double seconds)
		{
			if (seconds < 0.0)
			{
				seconds = 0.0;
			}
			TimeSpan timeSpan = TimeSpan.FromSeconds(seconds);
			return $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00},{timeSpan.Milliseconds:000}";
		}

		/// <summary>
		/// Judges by extension only, lowercased before the lookup.
		/// </summary>
		private static bool IsAudioFile(string path)
		{
			string extension = (Path.GetExtension(path)?.ToLowerInvariant() ?? "");
			return Array.IndexOf(_audioExts, extension) >= 0;
		}

		/// <summary>
		/// The earlier frame file is deleted first. Audio files only set the audio flag, while
		/// video files get a frame extracted. If the selection changed during extraction, the frame
		/// is deleted and not shown.
		/// </summary>
		private async Task RefreshPreviewAsync(AsrMediaItemViewModel item)
		{
			CleanupThumb();
			PreviewThumbnail = null;
			PreviewIsAudio = false;
			if (item == null || !File.Exists(item.FilePath))
			{
				return;
			}
			if (IsAudioFile(item.FilePath))
			{
				PreviewIsAudio = true;
				return;
			}
			string framePath = await _asrService.ExtractPreviewFrameAsync(item.FilePath);
			if (item != SelectedMediaItem)
			{
				try
				{
					if (framePath != null && File.Exists(framePath))
					{
						File.Delete(framePath);
					}
				}
				catch
				{
				}
				return;
			}
			if (framePath != null)
			{
				_lastThumbPath = framePath;
				try
				{
					BitmapImage bitmapImage = new BitmapImage();
					bitmapImage.BeginInit();
					// OnLoad reads the whole file during EndInit, so it can be deleted right
					// after. Freeze lets the image be used from other threads.
					bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
					bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
					bitmapImage.UriSource = new Uri(framePath);
					bitmapImage.EndInit();
					bitmapImage.Freeze();
					PreviewThumbnail = bitmapImage;
					PreviewIsAudio = false;
				}
				catch
				{
					// If the frame cannot be decoded, the audio placeholder is shown instead.
					PreviewIsAudio = true;
				}
				finally
				{
					try
					{
						// The frame is deleted once loaded. _lastThumbPath stays set, so a later
						// CleanupThumb finds no file there.
						File.Delete(framePath);
					}
					catch
					{
					}
				}
			}
			else
			{
				PreviewIsAudio = true;
			}
		}

		private void CleanupThumb()
		{
			try
			{
				if (_lastThumbPath != null && File.Exists(_lastThumbPath))
				{
					File.Delete(_lastThumbPath);
				}
			}
			catch
			{
			}
			_lastThumbPath = null;
		}

		/// <summary>
		/// Examples: 1536 gives "1.5 KB" and 1,048,576 gives "1 MB". Zero or less gives "-", and GB
		/// is the largest unit.
		/// </summary>
		private static string FormatSize(long bytes)
		{
			if (bytes <= 0)
			{
				return "-";
			}
			string[] units = new string[4] { "B", "KB", "MB", "GB" };
			double size = bytes;
			int unitIndex = 0;
			while (size >= 1024.0 && unitIndex < units.Length - 1)
			{
				size /= 1024.0;
				unitIndex++;
			}
			return $"{size:0.#} {units[unitIndex]}";
		}

		/// <summary>
		/// A clone is stored, so later edits in the window do not change the saved object.
		/// </summary>
		public void SaveSettings()
		{
			if (_userSettingsService != null && AsrSettings != null)
			{
				_userSettingsService.Settings.LastUsedAsrWindowSettings = AsrSettings.Clone();
				_userSettingsService.SaveSettings();
			}
		}

		/// <summary>
		/// Starts only when idle. The matching release must call EndPushToTalk.
		/// </summary>
		public void BeginPushToTalk()
		{
			if (!IsDictating && !IsProcessing)
			{
				_pushToTalk = true;
				_ = ToggleDictationAsync(pushToTalk: true);
			}
		}

		/// <summary>
		/// Acts only if a push-to-talk press started this session. The dictation loop does its
		/// cleanup in finally once the utterance channel ends.
		/// </summary>
		public void EndPushToTalk()
		{
			if (!_pushToTalk)
			{
				return;
			}
			_pushToTalk = false;
			if (IsDictating)
			{
				StatusMessage = Loc.T("Asr_DictationFinishing");
				_dictation?.Stop();
			}
		}

		/// <summary>
		/// A call while dictating asks the service to stop. Otherwise it opens the microphone and
		/// transcribes utterances until the channel ends or is cancelled.
		/// </summary>
		private async Task ToggleDictationAsync(bool pushToTalk = false)
		{
			if (IsDictating)
			{
				StatusMessage = Loc.T("Asr_DictationFinishing");
				_dictation?.Stop();
				return;
			}
			if (!DictationService.HasMicrophone)
			{
				ThemedMessageBox.Show(Loc.T("Asr_NoMicrophone"), Loc.T("Asr_InfoTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			AsrSettings settings = AsrSettings.Clone();
			// "auto" is replaced by "en" when the UI language is English, and "tr" otherwise.
			if (string.Equals(settings.Language, "auto", StringComparison.OrdinalIgnoreCase))
			{
				settings.Language = ((CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en") ? "en" : "tr");
			}
			// The fields are set only after Start succeeds, so a failed start leaves no dictation
			// state behind.
			CancellationTokenSource cts = new CancellationTokenSource();
			DictationService dictation = new DictationService();
			dictation.LevelChanged += delegate(float level)
			{
				Application.Current?.Dispatcher.InvokeAsync(() => MicLevel = level);
			};
			dictation.NoSignal += delegate
			{
				Application.Current?.Dispatcher.InvokeAsync(() => StatusMessage = Loc.T("Asr_MicrophoneSilent"));
			};
			System.Threading.Channels.ChannelReader<DictationService.Utterance> utterances;
			try
			{
				utterances = dictation.Start(pushToTalk);
			}
			catch (Exception ex)
			{
				dictation.Dispose();
				cts.Dispose();
				ThemedMessageBox.Show(Loc.F("Asr_MicrophoneErrorFormat", ex.Message), Loc.T("Asr_InfoTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			_dictation = dictation;
			_dictationCts = cts;
			IsDictating = true;
			StatusMessage = Loc.T("Asr_DictationListening");
			// The warm-up is not awaited.
			_asrService.WarmUpEngineAsync(settings);
			try
			{
				await foreach (DictationService.Utterance item in utterances.ReadAllAsync(cts.Token))
				{
					if (!item.IsFinal)
					{
						// An interim utterance is transcribed only when nothing else is queued, so
						// stale interim results are skipped when transcription falls behind. Final
						// utterances are always transcribed.
						if (!utterances.TryPeek(out var _))
						{
							List<AsrSegment> interimSegments = await _asrService.TranscribeSamplesAsync(item.Samples, settings, cts.Token, true);
							string interimText = string.Join(" ", interimSegments.Select((AsrSegment s) => s.Text)).Trim();
							if (interimText.Length > 0)
							{
								EditorInterimRequested?.Invoke(interimText);
							}
						}
						continue;
					}
					StatusMessage = Loc.T("Asr_DictationTranscribing");
					List<AsrSegment> segments = await _asrService.TranscribeSamplesAsync(item.Samples, settings, cts.Token, false);
					string text = string.Join(" ", segments.Select((AsrSegment s) => s.Text)).Trim();
					Log.Debug("Dikte sonucu: {Count} segment, \"{Text}\"", segments.Count, text);
					// The final text is committed even when it is empty.
					EditorCommitRequested?.Invoke(text);
					StatusMessage = Loc.T("Asr_DictationListening");
				}
				StatusMessage = Loc.T("Asr_DictationStopped");
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Dikte hatası");
				StatusMessage = Loc.F("Asr_DictationErrorFormat", ex.Message);
			}
			finally
			{
				// The local objects are disposed, and the fields are cleared only if they still
				// point at them. The flags and level are reset, and an empty commit closes the
				// session.
				dictation.Dispose();
				cts.Dispose();
				if (_dictation == dictation)
				{
					_dictation = null;
				}
				if (_dictationCts == cts)
				{
					_dictationCts = null;
				}
				IsDictating = false;
				MicLevel = 0.0;
				_pushToTalk = false;
				EditorCommitRequested?.Invoke(string.Empty);
			}
		}

		/// <summary>
		/// Each step has its own try, so one failure does not skip the rest. Unsubscribing at the
		/// end removes this view model's handlers from the service.
		/// </summary>
		public void Cleanup()
		{
			try
			{
				_dictationCts?.Cancel();
			}
			catch
			{
			}
			try
			{
				_dictation?.Stop();
			}
			catch
			{
			}
			try
			{
				SaveSettings();
			}
			catch
			{
			}
			try
			{
				_cts?.Cancel();
			}
			catch
			{
			}
			_asrService.StatusReported -= _statusHandler;
			_asrService.ProgressReported -= _progressHandler;
			IsProcessing = false;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Every setter here passes its name explicitly, so the CallerMemberName default is not
		/// relied on.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string name = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		public string ElapsedTime
		{
			get
			{
				return _elapsedTime;
			}
			set
			{
				_elapsedTime = value;
				OnPropertyChanged("ElapsedTime");
			}
		}

		public string RemainingTime
		{
			get
			{
				return _remainingTime;
			}
			set
			{
				_remainingTime = value;
				OnPropertyChanged("RemainingTime");
			}
		}

		public string ProgressCounterText
		{
			get
			{
				return _progressCounterText;
			}
			set
			{
				_progressCounterText = value;
				OnPropertyChanged("ProgressCounterText");
			}
		}

		public string ProgressPercentage
		{
			get
			{
				return _progressPercentage;
			}
			set
			{
				_progressPercentage = value;
				OnPropertyChanged("ProgressPercentage");
			}
		}
	}
}
