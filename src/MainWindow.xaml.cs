/*
 * Runs a hardware scan through a service and shows the results in a grouped, searchable list. It
 * also polls live sensors on a timer and feeds both sources into diagnostic analysis, which drives
 * the score, the issue lists and the upgrade promotion text. Scans and file exports share one
 * cancellation slot: BeginOperation cancels whatever is running, handlers check IsCurrentOperation
 * before touching the UI, and FinishOperation clears the slot only if it still owns it. Live
 * sensor reads follow a one-second countdown timer and are guarded by a reentrancy flag. Closing
 * sets _isClosed, which async paths check before touching controls, and the Closed handler cancels
 * pending work and disposes the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RigCheck
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Opened through the shell by ProUpgradeButton_Click; the utm_ query parameters are
        /// standard campaign-tracking tags.
        /// </summary>
        internal const string ProPageUrl = "https://zalbefenstudios.example/Apps/rigcheckpro/?utm_source=rigcheck&utm_medium=app&utm_campaign=rigcheck-pro";

        /// <summary>
        /// Converted to whole seconds for the countdown, so five seconds means five timer ticks
        /// between reads.
        /// </summary>
        private static readonly TimeSpan LiveRefreshInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Keys are matched against the whole trimmed query, not against single words, with case
        /// ignored. "GPU" finds the "gpu" entry, but "gpu temp" finds nothing and is searched
        /// literally. Some mappings run one way only: "gpu" adds "graphics", but "graphics" has no
        /// entry of its own.
        /// </summary>
        private static readonly Dictionary<string, string[]> SearchAliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["gpu"] = new[] { "graphics", "video" },
            ["graphics card"] = new[] { "graphics" },
            ["video card"] = new[] { "graphics" },
            ["cpu"] = new[] { "processor" },
            ["processor"] = new[] { "cpu" },
            ["ram"] = new[] { "memory" },
            ["memory"] = new[] { "ram" },
            ["ssd"] = new[] { "storage", "drive" },
            ["hdd"] = new[] { "storage", "drive" },
            ["disk"] = new[] { "storage", "drive" },
            ["temp"] = new[] { "temperature" },
            ["mobo"] = new[] { "motherboard" },
            ["wifi"] = new[] { "network", "wireless" },
            ["ethernet"] = new[] { "network" },
            ["monitor"] = new[] { "display" },
            ["screen"] = new[] { "display" }
        };

        /// <summary>
        /// Handles scanning, exporting and sensor reads; MainWindow_Closed disposes it.
        /// </summary>
        private readonly SystemInfoService _systemInfoService = new SystemInfoService();
        /// <summary>
        /// The view declared as the "GroupedSpecs" resource; its Filter handler applies the search
        /// box, and Refresh re-runs that filter over Specs.
        /// </summary>
        private readonly CollectionViewSource _groupedSpecsViewSource;
        /// <summary>
        /// Ticks every second to drive the visible countdown; a sensor read happens only when the
        /// countdown reaches zero.
        /// </summary>
        private readonly DispatcherTimer _liveRefreshTimer;
        /// <summary>
        /// Cancelled on close and used only by the startup update check, so the Cancel button,
        /// which works on the operation token, cannot abort that check.
        /// </summary>
        private readonly CancellationTokenSource _startupCancellation = new CancellationTokenSource();
        /// <summary>
        /// WPF can raise Loaded more than once, so this keeps the timer, update check and cleanup
        /// from starting twice.
        /// </summary>
        private bool _startupActionsStarted;
        /// <summary>
        /// Set in Closing and again in Closed; late continuations read it so they don't touch a
        /// window that is going away.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// The single active scan or export, null when idle; BeginOperation replaces it and only
        /// the owning operation clears it.
        /// </summary>
        private CancellationTokenSource _operationCancellationTokenSource;
        /// <summary>
        /// Null until analysis has run on a non-empty Specs list; the report button and the report
        /// handler both require it.
        /// </summary>
        private DiagnosticSummary _diagnosticSummary;
        private bool _isBusy;
        /// <summary>
        /// Reentrancy guard shared by the timer and Loaded paths so two sensor reads never overlap.
        /// </summary>
        private bool _isRefreshingLiveSensors;
        private int _liveRefreshCountdownSeconds;
        /// <summary>
        /// Starts at Information, the same level that ResetDiagnostics restores.
        /// </summary>
        private DiagnosticLevel _overallLevel = DiagnosticLevel.Information;

        public MainWindow()
        {
            // Must run first, because the named controls and the resource lookup below exist only
            // after the XAML is loaded.
            InitializeComponent();
            // The window binds to itself, so XAML can reach the collections and labels directly.
            DataContext = this;

            // FindResource throws if the key is missing. The filter is attached before any item is
            // added, so every item passes through it.
            _groupedSpecsViewSource = (CollectionViewSource)FindResource("GroupedSpecs");
            _groupedSpecsViewSource.Filter += GroupedSpecsViewSource_Filter;

            _liveRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _liveRefreshTimer.Tick += LiveRefreshTimer_Tick;

            // Keys must equal the Key values of snapshot readings, matched case-insensitively in
            // RefreshLiveSensorsAsync; a card with no matching reading keeps its previous values.
            LiveMetricCards.Add(new LiveMetricCard("cpu-usage", "CPU", "Processor usage"));
            LiveMetricCards.Add(new LiveMetricCard("cpu-temperature", "CPU", "Processor temperature"));
            LiveMetricCards.Add(new LiveMetricCard("gpu-usage", "GPU", "Graphics usage"));
            LiveMetricCards.Add(new LiveMetricCard("gpu-temperature", "GPU", "Graphics temperature"));
            LiveMetricCards.Add(new LiveMetricCard("memory-usage", "Memory", "Memory usage"));
            LiveMetricCards.Add(new LiveMetricCard("drive-temperature", "Drive", "Hottest drive"));

            // Sets the initial UI while Specs is empty: scan-only buttons, the "no results" panel
            // and blank diagnostics.
            UpdateProgress(0, "Ready to scan");
            UpdateControls();
            UpdateEmptyState();
            ResetDiagnostics();
            // Runs after InitializeComponent so the sizes set in XAML exist to be clamped.
            FitToWorkArea();

            Loaded += MainWindow_Loaded;
            // Closing flips the flag before Closed runs, so callbacks arriving during teardown
            // already see the window as closed.
            Closing += (_, _) => _isClosed = true;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// Raised from the OverallLevel setter; the other properties here are get-only or computed
        /// on read.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Replaced wholesale by ReplaceSpecs and shown through _groupedSpecsViewSource.
        /// </summary>
        public ObservableCollection<SpecItem> Specs { get; } = new ObservableCollection<SpecItem>();

        /// <summary>
        /// Rebuilt only when a new snapshot's readings differ element by element.
        /// </summary>
        public ObservableCollection<TemperatureReading> TemperatureReadings { get; } = new ObservableCollection<TemperatureReading>();

        /// <summary>
        /// Fixed set of cards built in the constructor and updated in place by each sensor read.
        /// </summary>
        public ObservableCollection<LiveMetricCard> LiveMetricCards { get; } = new ObservableCollection<LiveMetricCard>();

        /// <summary>
        /// HealthCards, Issues and UpgradeRecommendations are rebuilt from each diagnostic summary
        /// when their contents change, and cleared by ResetDiagnostics.
        /// </summary>
        public ObservableCollection<HealthCard> HealthCards { get; } = new ObservableCollection<HealthCard>();

        public ObservableCollection<DiagnosticIssue> Issues { get; } = new ObservableCollection<DiagnosticIssue>();

        public ObservableCollection<UpgradeRecommendation> UpgradeRecommendations { get; } = new ObservableCollection<UpgradeRecommendation>();

        public string VersionLabel => "v" + UpdateChecker.CurrentVersion.ToString(3);

        /// <summary>
        /// Re-queries the process token on every read, and both labels below read it again.
        /// </summary>
        public bool IsAdministrator => CheckIsAdministrator();

        public string PrivilegeLabel => IsAdministrator ? "Administrator" : "Standard User";

        public string PrivilegeToolTip => IsAdministrator
            ? "Running with full administrator privileges for hardware sensors and drive reliability data."
            : "Running as Standard User. Run as Administrator to unlock additional hardware sensors and storage health data.";

        /// <summary>
        /// Setter is private and raises PropertyChanged only when the level actually changes.
        /// </summary>
        public DiagnosticLevel OverallLevel
        {
            get => _overallLevel;
            private set
            {
                if (_overallLevel == value)
                {
                    return;
                }

                _overallLevel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Sums both counts to pick the wording. (1, 0) gives "found 1 thing", (2, 3) gives "5
        /// things", and a total of zero or less gives the generic pitch.
        /// </summary>
        internal static (string Headline, string Text) ProPromoFor(int actionCount, int attentionCount)
        {
            int total = actionCount + attentionCount;
            if (total <= 0)
            {
                return ("Find it, prove it, fix it with RigCheck Pro",
                    "RigCheck shows how your PC is doing. RigCheck Pro finds why, and proves it.");
            }

            return ($"RigCheck found {total} {(total == 1 ? "thing" : "things")} to look at. RigCheck Pro can find why.",
                "RigCheck Pro traces each problem to its likely cause, tests the parts involved and shows you the fix.");
        }

        /// <summary>
        /// Null or whitespace text matches every item. Otherwise the trimmed query plus any aliases
        /// become terms, and an item matches if any term is a case-insensitive substring of its
        /// category, name or value. For example, "  RAM " trims to "RAM", adds "memory", and so
        /// matches an item whose category is "Memory".
        /// </summary>
        internal static bool MatchesSearch(SpecItem spec, string searchText)
        {
            string trimmed = searchText?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return true;
            }

            IEnumerable<string> terms;
            if (SearchAliases.TryGetValue(trimmed, out string[] aliases))
            {
                // Puts the original query first, followed by the alias terms.
                terms = [trimmed, .. aliases];
            }
            else
            {
                terms = [trimmed];
            }

            return terms.Any(term =>
                spec.Category.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                spec.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                spec.Value.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any failure while reading the identity is treated as not being an administrator.
        /// </summary>
        private static bool CheckIsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shrinks the window and its minimum sizes to fit the work area, which excludes the
        /// taskbar, then centres it. For a 1366×728 work area at (0,0) and an 1200×800 window,
        /// Height becomes 728, Left = 83 and Top = 0.
        /// </summary>
        private void FitToWorkArea()
        {
            Rect workArea = SystemParameters.WorkArea;
            // A zero or negative work area gives nothing usable to fit against.
            if (workArea.Width <= 0 || workArea.Height <= 0)
            {
                return;
            }

            // The minimums are lowered first so a larger MinWidth or MinHeight cannot override the
            // smaller size set below.
            MinWidth = Math.Min(MinWidth, workArea.Width);
            MinHeight = Math.Min(MinHeight, workArea.Height);
            Width = Math.Min(Width, workArea.Width);
            Height = Math.Min(Height, workArea.Height);
            // Manual placement is needed so the computed Left and Top take effect instead of any
            // other startup position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Math.Max keeps the offset from going negative if the window is still wider or taller
            // than the work area.
            Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
        }

        /// <summary>
        /// Takes the operation slot, which cancels any running scan or export. It then clears the
        /// list and diagnostics, awaits the service scan with progress reports, and installs the
        /// results. If the scan is cancelled or fails, the list that was showing before is put back
        /// when there was one.
        /// </summary>
        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            CancellationTokenSource operation = BeginOperation();
            CancellationToken token = operation.Token;
            // The copy must be taken before Specs.Clear, or there would be nothing to restore.
            List<SpecItem> previousSpecs = Specs.ToList();

            Specs.Clear();
            RefreshFilters();
            WarningCountText.Text = string.Empty;
            StatusText.Text = "Scanning...";
            UpdateProgress(0, "Starting scan...");
            ResetDiagnostics();

            // Progress created on the UI thread posts its callbacks back to it, so controls can be
            // set directly. Reports from a superseded scan can still arrive and are dropped by the
            // ownership check.
            var progress = new Progress<ScanProgress>(scanProgress =>
            {
                if (!IsCurrentOperation(operation))
                {
                    return;
                }

                UpdateProgress(scanProgress.Percentage, scanProgress.StepName);
                // At the last step, normalising and analysing still remain, hence "Finalising"
                // rather than a step name.
                StatusText.Text = scanProgress.CompletedSteps >= scanProgress.TotalSteps
                    ? "Finalising results..."
                    : "Scanning: " + scanProgress.StepName;
            });

            try
            {
                IReadOnlyList<SpecItem> specs = await _systemInfoService.ScanAsync(progress, token);
                // If cancellation arrives while ScanAsync is finishing, this sends the result to
                // the cancel branch instead of displaying it.
                token.ThrowIfCancellationRequested();
                ReplaceSpecs(specs);
                RefreshDiagnostics();
                StatusText.Text = "Scan complete — " + specs.Count.ToString(CultureInfo.CurrentCulture) + " details collected";
                UpdateProgress(100, "Scan complete");
            }
            catch (OperationCanceledException)
            {
                // A newer operation, or a closed window, now owns the UI, so a superseded scan
                // changes nothing here and only cleans up in finally.
                if (IsCurrentOperation(operation))
                {
                    bool restored = RestorePreviousScan(previousSpecs);
                    StatusText.Text = restored ? "Scan cancelled — previous results kept" : "Scan cancelled";
                    // Progress is shown as 100 when old, complete results are back on screen, and
                    // 0 when the list stays empty.
                    UpdateProgress(restored ? 100 : 0, StatusText.Text);
                }
            }
            catch (Exception ex)
            {
                // Logged even when the operation has been superseded; only the UI update depends
                // on ownership.
                AppLogger.Error("Scan", ex);
                if (IsCurrentOperation(operation))
                {
                    bool restored = RestorePreviousScan(previousSpecs);
                    StatusText.Text = restored ? "Scan failed — previous results kept" : "Scan failed";
                    UpdateProgress(restored ? 100 : 0, StatusText.Text);
                    ShowMessage(ex.Message, "Scan failed", MessageBoxImage.Error);
                }
            }
            finally
            {
                // Runs on every path, so the token source is always disposed and the busy state is
                // released when this scan owns it.
                FinishOperation(operation);
            }
        }

        /// <summary>
        /// Returns false for an empty snapshot so the caller shows the plain cancelled or failed
        /// state; otherwise it reinstalls the items and re-runs analysis.
        /// </summary>
        private bool RestorePreviousScan(IReadOnlyList<SpecItem> previousSpecs)
        {
            if (previousSpecs.Count == 0)
            {
                return false;
            }

            ReplaceSpecs(previousSpecs);
            RefreshDiagnostics();
            return true;
        }

        /// <summary>
        /// Only signals the token; the awaiting handler's catch and finally blocks do the UI
        /// cleanup, and may overwrite this status text.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_operationCancellationTokenSource == null)
            {
                return;
            }

            CancelCurrentOperation();
            StatusText.Text = "Cancelling...";
        }

        private async void SupportReportButton_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as SupportReportButton.IsEnabled in UpdateControls, checked again when the
            // click arrives.
            if (_isBusy || Specs.Count == 0 || _diagnosticSummary == null)
            {
                ShowMessage("Run a scan before creating a report.", "Create report", MessageBoxImage.Information);
                return;
            }

            // The date uses the invariant culture, so digits and separators in the default name do
            // not vary with locale.
            var dialog = new SaveFileDialog
            {
                Title = "Create Report — includes full computer details",
                Filter = "PDF report (*.pdf)|*.pdf|Rich Text report (*.rtf)|*.rtf|Word document (*.docx)|*.docx",
                DefaultExt = ".pdf",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "RigCheck-Report-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
            // The order must match the Filter entries, because the check picks the expected
            // extension by FilterIndex position.
            AttachExtensionCheck(dialog, [".pdf", ".rtf", ".docx"]);

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Built on the UI thread before the export starts, from a copy of Specs and the
            // current summary.
            IReadOnlyList<SpecItem> reportItems = DiagnosticEngine.CreateSupportReportItems(_diagnosticSummary, Specs.ToList(), LiveMetricCards);
            // Copied to a local so the lambda does not read the dialog later.
            string fileName = dialog.FileName;

            await RunFileOperationAsync(
                "Creating report...",
                token => _systemInfoService.ExportAsync(reportItems, fileName, new ExportOptions(false, "RigCheck PC Health Report"), token),
                "Report created",
                fileName);
        }

        /// <summary>
        /// Exports only the items passing the current search, evaluated once before the dialog
        /// opens.
        /// </summary>
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            List<SpecItem> visibleSpecs = GetVisibleSpecs().ToList();
            if (_isBusy || visibleSpecs.Count == 0)
            {
                // Tells "nothing scanned" apart from "search matches nothing".
                ShowMessage(Specs.Count == 0 ? "Run a scan before exporting." : "No results match the current search.", "Export", MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = string.IsNullOrWhiteSpace(SearchTextBox.Text)
                    ? "Export technical details — includes full computer details"
                    : "Export filtered technical details — includes full computer details",
                Filter = "PDF report (*.pdf)|*.pdf|HTML report (*.html)|*.html|JSON data (*.json)|*.json|Text report (*.txt)|*.txt|CSV data (*.csv)|*.csv",
                DefaultExt = ".pdf",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "RigCheck-Details-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture)
            };
            AttachExtensionCheck(dialog, [".pdf", ".html", ".json", ".txt", ".csv"]);

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            string fileName = dialog.FileName;

            await RunFileOperationAsync(
                "Exporting technical details...",
                token => _systemInfoService.ExportAsync(visibleSpecs, fileName, new ExportOptions(false, "RigCheck Technical Report"), token),
                "Technical details exported",
                fileName);
        }

        /// <summary>
        /// Rejects a chosen name whose extension does not match the selected "Save as type".
        /// Setting Cancel keeps the dialog open. With [.pdf, .rtf, .docx], FilterIndex 2 and the
        /// name "report.pdf", the expected extension is ".rtf", so the dialog stays open and shows
        /// the message.
        /// </summary>
        private void AttachExtensionCheck(SaveFileDialog dialog, IReadOnlyList<string> extensions)
        {
            dialog.FileOk += (_, args) =>
            {
                // FilterIndex is 1-based, so it is clamped into 1..Count and then shifted to a
                // 0-based index.
                int index = Math.Clamp(dialog.FilterIndex, 1, extensions.Count) - 1;
                string expectedExtension = extensions[index];
                if (!string.Equals(Path.GetExtension(dialog.FileName), expectedExtension, StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    ShowMessage(
                        "Use a file name ending in " + expectedExtension + ", or change \"Save as type\" to match the format you want.",
                        "Choose file format",
                        MessageBoxImage.Information);
                }
            };
        }

        /// <summary>
        /// Diagnostics read the live cards, so clearing their min/max history needs a re-analysis;
        /// RefreshDiagnostics does nothing while no scan exists.
        /// </summary>
        private void ResetLiveHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (LiveMetricCard card in LiveMetricCards)
            {
                card.ResetHistory();
            }

            StatusText.Text = "Live minimum and maximum values reset";
            RefreshDiagnostics();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow(this).ShowDialog();
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenWebsite();
        }

        private void ProUpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; without it,
                // Process.Start treats the string as an executable path.
                Process.Start(new ProcessStartInfo { FileName = ProPageUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Error("Open RigCheck Pro page", ex);
                ShowMessage("Windows could not open your default browser. Visit https://zalbefenstudios.example/ to see RigCheck Pro.", "RigCheck Pro", MessageBoxImage.Warning);
            }
        }

        private void OpenWebsite()
        {
            try
            {
                // Uses the same shell launch as the upgrade page, and failures are logged and
                // reported the same way.
                Process.Start(new ProcessStartInfo { FileName = "https://zalbefenstudios.example/", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Error("Open website", ex);
                ShowMessage("Windows could not open your default browser. Visit https://zalbefenstudios.example/ to see more apps.", "Open website", MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shared wrapper for saving files. It takes the operation slot, shows the start text,
        /// awaits the delegate with the slot's token, and updates status only while it still owns
        /// the slot. Progress jumps from 0 to 100 with no steps in between.
        /// </summary>
        private async Task RunFileOperationAsync(string progressText, Func<CancellationToken, Task> operation, string completedText, string filePath)
        {
            CancellationTokenSource current = BeginOperation();
            StatusText.Text = progressText;
            UpdateProgress(0, progressText);

            try
            {
                await operation(current.Token);
                if (IsCurrentOperation(current))
                {
                    StatusText.Text = completedText + ": " + Path.GetFileName(filePath);
                    UpdateProgress(100, completedText);
                }
            }
            catch (OperationCanceledException)
            {
                if (IsCurrentOperation(current))
                {
                    StatusText.Text = "Operation cancelled";
                    UpdateProgress(0, "Operation cancelled");
                }
            }
            catch (Exception ex)
            {
                // The progress text serves as the log context, so entries show which file
                // operation failed.
                AppLogger.Error(progressText, ex);
                if (IsCurrentOperation(current))
                {
                    StatusText.Text = "Operation failed";
                    UpdateProgress(0, "Operation failed");
                    ShowMessage(ex.Message, "Could not save file", MessageBoxImage.Error);
                }
            }
            finally
            {
                FinishOperation(current);
            }
        }

        /// <summary>
        /// Starts the countdown and timer, and launches the update check and legacy cleanup only
        /// for unpackaged installs. It then reads the sensors at once instead of waiting a full
        /// interval.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_startupActionsStarted)
            {
                return;
            }

            _startupActionsStarted = true;
            ResetLiveCountdown();
            // Ticks that arrive during the first read return early because of the reentrancy flag,
            // so the countdown holds until that read ends.
            _liveRefreshTimer.Start();

            if (!AppEnvironment.IsPackaged)
            {
                // Deliberately not awaited, so the first sensor read does not wait on the network.
                _ = CheckForUpdatesAtStartupAsync();
                // Runs on the thread pool, keeping the cleanup off the UI thread.
                _ = Task.Run(LegacyInstallMigration.TryCleanup);
            }

            await RefreshLiveSensorsAsync();
        }

        /// <summary>
        /// The flag is set first so pending continuations back out. The timer is then stopped and
        /// detached, and the running operation is cancelled. The service is disposed last; a sensor
        /// read still in flight may then throw ObjectDisposedException, which the filtered catch in
        /// RefreshLiveSensorsAsync absorbs.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            _isClosed = true;
            _startupCancellation.Cancel();
            _liveRefreshTimer.Stop();
            _liveRefreshTimer.Tick -= LiveRefreshTimer_Tick;
            CancelCurrentOperation();
            _systemInfoService.Dispose();
        }

        /// <summary>
        /// A null result is treated as "nothing newer". The window state is checked again after the
        /// await, because the user may have closed or hidden the window meanwhile. Errors are only
        /// logged.
        /// </summary>
        private async Task CheckForUpdatesAtStartupAsync()
        {
            try
            {
                // Reports whether any network interface is up, not whether the internet is
                // reachable.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return;
                }

                Version latestVersion = await UpdateChecker.CheckAsync(_startupCancellation.Token);
                if (latestVersion == null || _isClosed || !IsVisible)
                {
                    return;
                }

                MessageBoxResult result = MessageBox.Show(
                    this,
                    $"RigCheck {latestVersion.ToString(3)} is available. You have {UpdateChecker.CurrentVersion.ToString(3)}.\n\nOpen the Zalbefen Studios website to download the new version?",
                    "RigCheck update available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    OpenWebsite();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Update check skipped", ex);
            }
        }

        /// <summary>
        /// Each tick lowers the countdown. Starting from 5, the ticks show 4, 3, 2 and 1, and the
        /// next tick reaches 0, reads the sensors and resets to 5. Reads therefore happen every
        /// five ticks plus the time a read takes.
        /// </summary>
        private async void LiveRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (_isRefreshingLiveSensors || _isClosed)
            {
                return;
            }

            _liveRefreshCountdownSeconds--;
            if (_liveRefreshCountdownSeconds <= 0)
            {
                await RefreshLiveSensorsAsync();
                // The reset comes after the read, so the interval counts from the end of the
                // previous read.
                ResetLiveCountdown();
            }
            else
            {
                UpdateLiveCountdownText();
            }
        }

        /// <summary>
        /// Reads a snapshot on the thread pool, then matches readings to cards by key on the UI
        /// thread. Cards with no reading are left unchanged. Temperatures are replaced only when
        /// they differ, and diagnostics are re-run because they use the live cards.
        /// </summary>
        private async Task RefreshLiveSensorsAsync()
        {
            if (_isRefreshingLiveSensors || _isClosed)
            {
                return;
            }

            _isRefreshingLiveSensors = true;
            TemperatureStatusText.Text = "Reading sensors...";

            try
            {
                // Task.Run keeps potentially blocking sensor access off the UI thread; the await
                // resumes on the UI thread.
                LiveSensorSnapshot snapshot = await Task.Run(() => _systemInfoService.GetLiveSensorSnapshot());
                // This return still passes through finally, which clears the reentrancy flag.
                if (_isClosed)
                {
                    return;
                }

                var readingsByKey = new Dictionary<string, LiveMetricReading>(StringComparer.OrdinalIgnoreCase);
                foreach (LiveMetricReading reading in snapshot.Metrics)
                {
                    // Indexer assignment means that a later reading with the same key, ignoring
                    // case, replaces an earlier one.
                    readingsByKey[reading.Key] = reading;
                }

                foreach (LiveMetricCard card in LiveMetricCards)
                {
                    if (readingsByKey.TryGetValue(card.Key, out LiveMetricReading reading))
                    {
                        card.Update(reading);
                    }
                }

                // SequenceEqual compares element by element with default equality; skipping the
                // replace avoids clearing the bound list on every refresh.
                if (!TemperatureReadings.SequenceEqual(snapshot.Temperatures))
                {
                    ReplaceCollection(TemperatureReadings, snapshot.Temperatures);
                }

                // One metric with a value is enough to count the read as successful.
                TemperatureStatusText.Text = snapshot.Metrics.Any(reading => reading.HasValue)
                    ? "Live readings updated"
                    : "No supported sensors found; retrying automatically";
                RefreshDiagnostics();
            }
            catch (ObjectDisposedException) when (_isClosed)
            {
            }
            catch (Exception ex)
            {
                AppLogger.Error("Refresh live sensors", ex);
                if (!_isClosed)
                {
                    TemperatureStatusText.Text = "Live refresh failed; retrying automatically";
                }
            }
            finally
            {
                // Cleared in finally, so a failed read does not stop later ticks.
                _isRefreshingLiveSensors = false;
            }
        }

        /// <summary>
        /// Does nothing before the first scan, so sensor refreshes alone never produce a score.
        /// Each call recomputes the whole summary from Specs and the live cards.
        /// </summary>
        private void RefreshDiagnostics()
        {
            if (Specs.Count == 0 || _isClosed)
            {
                return;
            }

            _diagnosticSummary = DiagnosticEngine.Analyze(Specs, LiveMetricCards);
            OverallLevel = _diagnosticSummary.OverallLevel;
            OverallStatusText.Text = _diagnosticSummary.OverallStatus;
            OverallSummaryText.Text = _diagnosticSummary.OverallSummary;
            OverallScoreText.Text = _diagnosticSummary.OverallScore.ToString(CultureInfo.CurrentCulture);

            // Conditional replacement avoids Reset notifications that would rebuild the bound
            // lists when results have not changed between refreshes.
            ReplaceCollectionIfChanged(HealthCards, _diagnosticSummary.HealthCards);
            ReplaceCollectionIfChanged(Issues, _diagnosticSummary.Issues);
            ReplaceCollectionIfChanged(UpgradeRecommendations, _diagnosticSummary.UpgradeRecommendations);

            // The no-problems panel shows only when no issue is at Attention or ActionRequired;
            // Information-level issues do not hide it.
            NoProblemsPanel.Visibility = Issues.Any(issue => issue.Level is DiagnosticLevel.Attention or DiagnosticLevel.ActionRequired)
                ? Visibility.Collapsed
                : Visibility.Visible;
            OverviewDetails.Visibility = Visibility.Visible;

            int actionCount = Issues.Count(issue => issue.Level == DiagnosticLevel.ActionRequired);
            int attentionCount = Issues.Count(issue => issue.Level == DiagnosticLevel.Attention);

            (ProPromoHeadline.Text, ProPromoText.Text) = ProPromoFor(actionCount, attentionCount);

            // ActionRequired takes precedence. With 0 action and 2 attention issues the text is "2
            // item(s) worth checking".
            WarningCountText.Text = actionCount > 0
                ? actionCount.ToString(CultureInfo.CurrentCulture) + " item(s) need action"
                : attentionCount > 0
                    ? attentionCount.ToString(CultureInfo.CurrentCulture) + " item(s) worth checking"
                    : "No urgent problems found";

            UpdateControls();
        }

        /// <summary>
        /// Returns the overview to its pre-scan state; setting the summary to null disables the
        /// report button through UpdateControls.
        /// </summary>
        private void ResetDiagnostics()
        {
            _diagnosticSummary = null;
            OverallLevel = DiagnosticLevel.Information;
            OverallStatusText.Text = "Run a scan to score this computer";
            OverallSummaryText.Text = "RigCheck combines the available health checks into one 0–100 score and explains every important finding in plain English.";
            OverallScoreText.Text = "--";
            HealthCards.Clear();
            Issues.Clear();
            UpgradeRecommendations.Clear();
            NoProblemsPanel.Visibility = Visibility.Collapsed;
            OverviewDetails.Visibility = Visibility.Collapsed;
            UpdateControls();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only text hides the placeholder even though the search treats it as
            // empty.
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            RefreshFilters();
        }

        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, which refreshes the filters and placeholder.
            SearchTextBox.Clear();
            SearchTextBox.Focus();
        }

        private void SpecsList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustColumnWidths();
        }

        /// <summary>
        /// Makes right-click select the row under the pointer, unless that row is already selected,
        /// so a multi-selection survives for context-menu copying. OriginalSource is usually an
        /// element inside the row, hence the ancestor walk.
        /// </summary>
        private void SpecsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (item == null)
            {
                return;
            }

            if (!item.IsSelected)
            {
                SpecsList.SelectedItems.Clear();
                item.IsSelected = true;
            }

            item.Focus();
        }

        private void SpecsList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Menu items are enabled from the state at the moment the menu opens.
            bool hasSelection = SpecsList.SelectedItems.OfType<SpecItem>().Any();
            CopySelectedMenuItem.IsEnabled = hasSelection;
            CopyCategoryMenuItem.IsEnabled = hasSelection;
            CopyVisibleMenuItem.IsEnabled = GetVisibleSpecs().Any();
        }

        private void SpecsList_KeyDown(object sender, KeyEventArgs e)
        {
            // The bitwise test means Ctrl+Shift+C also copies. Setting Handled stops further
            // processing of the key.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                CopySpecsToClipboard(SpecsList.SelectedItems.OfType<SpecItem>());
                e.Handled = true;
            }
        }

        private void CopySelectedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopySpecsToClipboard(SpecsList.SelectedItems.OfType<SpecItem>());
        }

        /// <summary>
        /// Copies every visible item sharing the category of the first selected item, compared
        /// case-insensitively.
        /// </summary>
        private void CopyCategoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SpecItem selected = SpecsList.SelectedItems.OfType<SpecItem>().FirstOrDefault();
            if (selected == null)
            {
                return;
            }

            CopySpecsToClipboard(GetVisibleSpecs().Where(item => string.Equals(item.Category, selected.Category, StringComparison.OrdinalIgnoreCase)));
        }

        private void CopyVisibleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopySpecsToClipboard(GetVisibleSpecs());
        }

        /// <summary>
        /// Formats the items with the report exporter's text builder. Passing true to SetDataObject
        /// keeps the data on the clipboard after the app exits. COMException derives from
        /// ExternalException, so a busy clipboard lands in the catch.
        /// </summary>
        private void CopySpecsToClipboard(IEnumerable<SpecItem> specs)
        {
            List<SpecItem> items = specs.ToList();
            if (items.Count == 0)
            {
                return;
            }

            string text = ReportExporter.BuildTextExport(
                ReportExporter.PrepareItems(items, new ExportOptions(false, "RigCheck Selection")),
                new ExportOptions(false, "RigCheck Selection"));

            try
            {
                Clipboard.SetDataObject(text, true);
                StatusText.Text = "Copied " + items.Count.ToString(CultureInfo.CurrentCulture) + " item(s)";
            }
            catch (ExternalException ex)
            {
                AppLogger.Error("Copy to clipboard", ex);
                ShowMessage("The clipboard is busy. Close any clipboard manager and try again.", "Copy failed", MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Installs the output of NormalizeSpecs rather than the raw input, then refreshes the
        /// view, buttons and empty state.
        /// </summary>
        private void ReplaceSpecs(IEnumerable<SpecItem> specs)
        {
            IReadOnlyList<SpecItem> normalized = SystemInfoService.NormalizeSpecs(specs);
            Specs.Clear();
            foreach (SpecItem spec in normalized)
            {
                Specs.Add(spec);
            }

            RefreshFilters();
        }

        private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> source)
        {
            target.Clear();
            foreach (T item in source)
            {
                target.Add(item);
            }
        }

        /// <summary>
        /// Skips the rebuild when the contents compare equal, keeping bound views stable.
        /// </summary>
        private static void ReplaceCollectionIfChanged<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
        {
            if (!target.SequenceEqual(source))
            {
                ReplaceCollection(target, source);
            }
        }

        /// <summary>
        /// Cancels any running operation before taking the slot. The old handler then fails
        /// IsCurrentOperation and leaves the UI alone, while its own finally still disposes its
        /// source.
        /// </summary>
        private CancellationTokenSource BeginOperation()
        {
            CancelCurrentOperation();
            var operation = new CancellationTokenSource();
            _operationCancellationTokenSource = operation;
            SetBusy(true);
            return operation;
        }

        /// <summary>
        /// False after close or once a newer operation has taken the slot.
        /// </summary>
        private bool IsCurrentOperation(CancellationTokenSource operation)
        {
            return !_isClosed && ReferenceEquals(_operationCancellationTokenSource, operation);
        }

        /// <summary>
        /// Only the owner clears the slot and the busy state, but every caller disposes its own
        /// source. If scan A is replaced by export B, A's finally sees B in the slot, leaves the
        /// busy state alone and disposes only A.
        /// </summary>
        private void FinishOperation(CancellationTokenSource operation)
        {
            if (ReferenceEquals(_operationCancellationTokenSource, operation))
            {
                _operationCancellationTokenSource = null;
                if (!_isClosed)
                {
                    SetBusy(false);
                    RefreshFilters();
                }
            }

            operation.Dispose();
        }

        /// <summary>
        /// Any ObjectDisposedException from Cancel is swallowed, so cancelling is harmless in any
        /// state.
        /// </summary>
        private void CancelCurrentOperation()
        {
            try
            {
                _operationCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Keeps the flag and the controls that depend on it in step.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            _isBusy = isBusy;
            UpdateControls();
            UpdateEmptyState();
        }

        private void UpdateControls()
        {
            ScanButton.IsEnabled = !_isBusy;
            CancelButton.IsEnabled = _isBusy;
            // The report also needs a summary; export needs only scanned items.
            SupportReportButton.IsEnabled = !_isBusy && Specs.Count > 0 && _diagnosticSummary != null;
            ExportButton.IsEnabled = !_isBusy && Specs.Count > 0;
            ScanButton.Content = Specs.Count > 0 ? "Scan Again" : "Scan This Computer";
        }

        private void UpdateProgress(double value, string text)
        {
            // Clamps the value so out-of-range progress cannot reach the bar.
            ScanProgressBar.Value = Math.Clamp(value, 0, 100);
            ProgressText.Text = text;
        }

        private void ShowMessage(string message, string title, MessageBoxImage image)
        {
            // No dialog is shown once the window is closing, because it would have no usable
            // owner.
            if (_isClosed)
            {
                return;
            }

            MessageBox.Show(this, message, title, MessageBoxButton.OK, image);
        }

        private void RefreshFilters()
        {
            // View can be null, so the null-conditional skips the refresh in that case.
            _groupedSpecsViewSource.View?.Refresh();
            UpdateControls();
            UpdateEmptyState();
        }

        private void ResetLiveCountdown()
        {
            // Truncates to whole seconds: 5 seconds gives a countdown of 5.
            _liveRefreshCountdownSeconds = (int)LiveRefreshInterval.TotalSeconds;
            UpdateLiveCountdownText();
        }

        private void UpdateLiveCountdownText()
        {
            // Leaves "Reading sensors..." in place during a read, and uses the singular form at 1.
            if (!_isRefreshingLiveSensors && !_isClosed)
            {
                TemperatureStatusText.Text = _liveRefreshCountdownSeconds == 1
                    ? "Refreshing in 1 second"
                    : "Refreshing in " + _liveRefreshCountdownSeconds.ToString(CultureInfo.CurrentCulture) + " seconds";
            }
        }

        private IEnumerable<SpecItem> GetVisibleSpecs()
        {
            // Lazy: each enumeration re-reads the current search text.
            return Specs.Where(PassesFilters);
        }

        private bool PassesFilters(SpecItem spec)
        {
            return MatchesSearch(spec, SearchTextBox.Text);
        }

        private void GroupedSpecsViewSource_Filter(object sender, FilterEventArgs e)
        {
            // Items that are not SpecItem are rejected.
            e.Accepted = e.Item is SpecItem spec && PassesFilters(spec);
        }

        /// <summary>
        /// Checks in priority order: busy, then no scan, then no matches, otherwise hidden. While
        /// busy, the panel shows only if the list is already empty.
        /// </summary>
        private void UpdateEmptyState()
        {
            if (_isBusy)
            {
                EmptyStatePanel.Visibility = Specs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                EmptyStateTitle.Text = "Working...";
                EmptyStateDescription.Text = "Results will appear here when the scan finishes.";
                return;
            }

            if (Specs.Count == 0)
            {
                EmptyStateTitle.Text = "No scan results yet";
                EmptyStateDescription.Text = "Select Scan This Computer to collect hardware information.";
                EmptyStatePanel.Visibility = Visibility.Visible;
                return;
            }

            if (!GetVisibleSpecs().Any())
            {
                EmptyStateTitle.Text = "No matching results";
                EmptyStateDescription.Text = "Change or clear the search text to show more items.";
                EmptyStatePanel.Visibility = Visibility.Visible;
                return;
            }

            EmptyStatePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// For ActualWidth 1000, available is 954, the item column is 324.36 and the value column
        /// 629.64. At ActualWidth 200, available floors at 200, the item column clamps up to 140
        /// and the value column floors at 120.
        /// </summary>
        private void AdjustColumnWidths()
        {
            double availableWidth = Math.Max(200, SpecsList.ActualWidth - 46);
            double itemWidth = Math.Clamp(availableWidth * 0.34, 140, 390);
            ItemColumn.Width = itemWidth;
            ValueColumn.Width = Math.Max(120, availableWidth - itemWidth);
        }

        /// <summary>
        /// Walks up from the source. Visual and Visual3D nodes move to their visual parent; other
        /// nodes, such as content elements with no visual parent, move to their logical parent.
        /// Returns null at the root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            while (source != null)
            {
                if (source is T match)
                {
                    return match;
                }

                source = source is Visual || source is Visual3D
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }

            return null;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so OverallLevel's setter passes
        /// nothing.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
