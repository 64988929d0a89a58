/*
 * Acts as the main window's view model. It holds the shell state the window binds to: the page on
 * screen, the menu for the user's role, sync status, maintenance state, the app update banner and
 * release dialog, and the exam lock. The constructor subscribes to events from the login view
 * model, the backend service, the network monitor and the sync service, starts two
 * DispatcherTimers, and starts the saved-session check that StartupAsync hands out. A successful
 * login builds the role's menu, shows the role's dashboard and then runs the maintenance and
 * release-note checks. NavigateTo maps a menu route to a newly built page view model and starts
 * its loading. Results from background work pass through OnUi before they touch bound properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SolleDex.Constants;
using SolleDex.Models;
using SolleDex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SolleDex.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly SupabaseService _supabaseService;
        private readonly LoginViewModel _loginViewModel;
        /// <summary>
        /// Created once in the constructor and returned by StartupAsync, so every caller awaits the
        /// same single saved-session check rather than starting another.
        /// </summary>
        private readonly Task _startup;
        private readonly NetworkStatusService _network;
        private readonly SyncService _syncService;
        private readonly AppUpdateService _updates;
        /// <summary>
        /// Polls the maintenance state every 20 seconds whether or not anyone is logged in.
        /// </summary>
        private readonly DispatcherTimer _maintenanceTimer;
        /// <summary>
        /// Fires every 30 minutes, but its handler only checks for an update while a user is logged
        /// in.
        /// </summary>
        private readonly DispatcherTimer _updateCheckTimer;
        /// <summary>
        /// The dashboard page of the current session. It is kept so that returning to a dashboard
        /// route reuses it instead of rebuilding it. It is cleared on sign-out so the next user
        /// gets a dashboard built for their own role.
        /// </summary>
        private ObservableObject? _dashboardViewModel;
        /// <summary>
        /// One-shot flag that LoadDashboardData reads and clears. It is set when a dashboard is
        /// newly built or a page refresh is requested, so the 30-second reload throttle is bypassed
        /// exactly once.
        /// </summary>
        private bool _forceDashboardReload;
        /// <summary>
        /// The generated setter calls OnCurrentViewModelChanging before the swap, which disposes an
        /// outgoing assessment runner or live page.
        /// </summary>
        [ObservableProperty] private ObservableObject? _currentViewModel;
        [ObservableProperty] private Profile? _currentUser;
        [ObservableProperty] private bool _isAccountMenuOpen;
        [ObservableProperty] private bool _maintenanceActive;
        /// <summary>
        /// Bound to the key input. StartMaintenanceReviewAsync sends it and clears it only after
        /// the request succeeds.
        /// </summary>
        [ObservableProperty] private string _maintenanceReviewKey = "";
        [ObservableProperty] private bool _maintenanceReviewActive;
        [ObservableProperty] private bool _maintenanceReviewBusy;
        [ObservableProperty] private string _maintenanceReviewError = "";
        [ObservableProperty] private string _maintenanceBeginText = "";
        [ObservableProperty] private string _maintenanceFinishText = "";
        /// <summary>
        /// Time the dashboard data last started loading. MinValue means never, so the first
        /// throttle check in LoadDashboardData treats the data as stale. OnUserStateChanged resets
        /// it to MinValue on sign-out.
        /// </summary>
        private DateTime _dashboardLoadedAt = DateTime.MinValue;
        /// <summary>
        /// Earliest UTC time at which RefreshCurrentPage will act again. Each refresh it accepts
        /// pushes this 8 seconds ahead.
        /// </summary>
        private DateTime _pageRefreshNotBefore = DateTime.MinValue;
        [ObservableProperty] private bool _updateAvailable;
        [ObservableProperty] private bool _isDownloadingUpdate;
        [ObservableProperty] private double _downloadProgress;
        [ObservableProperty] private string _availableVersion = "";
        [ObservableProperty] private string _updateMessage = "";
        [ObservableProperty] private string _updateBannerText = "";
        [ObservableProperty] private string _versionHint = "";
        [ObservableProperty] private string _downloadDetail = "";
        [ObservableProperty] private string _updateError = "";
        /// <summary>
        /// Hides the banner only for the version currently in AvailableVersion. Both update checks
        /// reset it to false when the server reports a different version.
        /// </summary>
        [ObservableProperty] private bool _isUpdateNoticeDismissed;

        /// <summary>
        /// The release dialog fields serve three uses: an update offer (ReleaseDialogIsUpdate
        /// true), the what's-new notes, and the result of a manual check. Every opener rewrites
        /// title, version and message before setting ShowReleaseDialog.
        /// </summary>
        [ObservableProperty] private bool _showReleaseDialog;
        [ObservableProperty] private bool _releaseDialogIsUpdate;
        [ObservableProperty] private string _releaseDialogTitle = "";
        [ObservableProperty] private string _releaseDialogMessage = "";
        [ObservableProperty] private string _releaseDialogVersion = "";
        /// <summary>
        /// A fixed collection that ReleaseLog.Fill refills in place. HasReleaseNotes is computed
        /// from its count and gets no notification of its own, so each filler raises it by hand
        /// afterwards.
        /// </summary>
        public ObservableCollection<string> ReleaseNotes { get; } = new();
        /// <summary>
        /// Version whose update dialog has already opened by itself. Periodic checks compare
        /// against it so the dialog pops up once per version. ForceCheckUpdateAsync opens the
        /// dialog regardless.
        /// </summary>
        private string _updateLogShownFor = "";
        [ObservableProperty] private bool _isLoggedIn;
        /// <summary>
        /// Starts as true and is overwritten from the network service in the constructor before
        /// anything reads it.
        /// </summary>
        [ObservableProperty] private bool _isOnline = true;
        [ObservableProperty] private int _pendingSyncCount;
        [ObservableProperty] private bool _isSyncing;
        [ObservableProperty] private bool _hasPendingSync;
        [ObservableProperty] private string _syncStatusText = "Online";
        [ObservableProperty] private string _syncButtonText = "Sinkronkan";
        [ObservableProperty] private string _syncButtonToolTip = "Kirim perubahan yang dibuat saat offline ke server.";
        [ObservableProperty] private int _syncProgress;
        [ObservableProperty] private string _syncProgressDetail = "";
        /// <summary>
        /// The sidebar for the current role. It also serves as NavigateTo's whitelist: a route with
        /// no matching menu item is ignored unless the caller waives the check.
        /// </summary>
        [ObservableProperty] private ObservableCollection<MenuGroup> _menuGroups = new();
        [ObservableProperty] private string _activeRoute = string.Empty;
        /// <summary>
        /// Set while a locked assessment runs. It hides the app chrome, blocks navigation, logout,
        /// update checks and downloads, and closes any open release dialog.
        /// </summary>
        [ObservableProperty] private bool _isExamLocked;

        // Raport Mid Semester menu path used by the homeroom reveal.
        private const string RaporRoute = "/guru/raport/mid-semester";

        public string AppVersionText => "Versi " + AppUpdateService.CurrentVersion;

        public string AppBuildLabel => AppUpdateService.CurrentVersion;

        public bool HasReleaseNotes => ReleaseNotes.Count > 0;

        /// <summary>
        /// In the update dialog the confirm button mirrors the download button, so it shows
        /// progress; other dialogs show a plain acknowledgement. It is renotified from the
        /// download-state, download-progress and dialog-kind change hooks.
        /// </summary>
        public string ReleaseDialogActionText => ReleaseDialogIsUpdate ? DownloadButtonText : "Mengerti";

        /// <summary>
        /// The "later" option belongs only to the update dialog and is hidden once a download is
        /// running.
        /// </summary>
        public bool ShowReleaseLater => ReleaseDialogIsUpdate && !IsDownloadingUpdate;

        /// <summary>
        /// Worked cases: not downloading gives "Unduh dan pasang". Downloading at 0.4 gives
        /// "Mengunduh…" because the value is below 1. Downloading at 42.6 gives "Mengunduh 43%",
        /// since the "0" format rounds to a whole number.
        /// </summary>
        public string DownloadButtonText => !IsDownloadingUpdate
            ? "Unduh dan pasang"
            : DownloadProgress >= 1 ? $"Mengunduh {DownloadProgress:0}%" : "Mengunduh…";

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as chrome visible AND (downloading OR
        /// (available AND not dismissed)). A running download therefore keeps the banner on even
        /// after the notice was dismissed.
        /// </summary>
        public bool ShowUpdateBanner => ShowAppChrome && (IsDownloadingUpdate || UpdateAvailable && !IsUpdateNoticeDismissed);

        /// <summary>
        /// _syncService.ShowProgress raises no notification through this class, so the sync
        /// StateChanged handler raises ShowSyncProgress explicitly.
        /// </summary>
        public bool ShowSyncProgress => IsLoggedIn && !IsExamLocked && _syncService.ShowProgress;

        public bool ShowAppChrome => IsLoggedIn && !IsExamLocked;

        /// <summary>
        /// The event subscriptions come before the auto-login task starts, so a user-state change
        /// raised during the saved-session check already reaches OnUserStateChanged.
        /// </summary>
        public MainViewModel(SupabaseService supabaseService, LoginViewModel loginViewModel, NetworkStatusService network, SyncService syncService, AppUpdateService updates)
        {
            _supabaseService = supabaseService;
            _loginViewModel = loginViewModel;
            _network = network;
            _syncService = syncService;
            _updates = updates;

            _loginViewModel.LoginSuccessful += OnLoginSuccessful;
            _supabaseService.UserStateChanged += OnUserStateChanged;
            // The period change may arrive off the UI thread. OnUi marshals it, and
            // RefreshCurrentPage applies its own guards and 8-second throttle.
            _supabaseService.SchoolPeriodChanged += () => OnUi(RefreshCurrentPage);

            _maintenanceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // The Task returned by RefreshMaintenanceAsync is dropped, so the timer does not wait
            // for one poll to finish before the next tick.
            _maintenanceTimer.Tick += (_, _) => RefreshMaintenanceAsync();
            _maintenanceTimer.Start();
            // Runs one poll immediately so the maintenance overlay does not wait for the first
            // 20-second tick.
            RefreshMaintenanceAsync();

            _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            _updateCheckTimer.Tick += (_, _) =>
            {
                // Before login the login page shows its own update notice, so the timer does
                // nothing then.
                if (IsLoggedIn) _ = CheckForAppUpdateAsync();
            };
            _updateCheckTimer.Start();

            // The online state is read once here. Later changes arrive through StatusChanged.
            IsOnline = network.IsOnline;
            _network.StatusChanged += online => OnUi(() =>
            {
                IsOnline = online;
                UpdateSyncStatus();

                // Regaining the connection repeats the checks that may have failed while offline.
                // That is the update check (or the login page's own check when nobody is logged
                // in) and the maintenance poll.
                if (online)
                {
                    if (IsLoggedIn) _ = CheckForAppUpdateAsync();
                    else _loginViewModel.RefreshUpdateAsync();

                    RefreshMaintenanceAsync();
                }
            });
            _syncService.StateChanged += () => OnUi(() =>
            {
                // Copies the sync service's counters into bindable properties on the UI thread,
                // then rebuilds the status and button texts from them.
                PendingSyncCount = _syncService.PendingCount;
                IsSyncing = _syncService.IsSyncing;
                SyncProgress = _syncService.SyncProgress;
                SyncProgressDetail = _syncService.SyncProgressDetail;
                UpdateSyncStatus();
                OnPropertyChanged(nameof(ShowSyncProgress));
            });
            // Not awaited. UpdateSyncStatus below renders texts from the current property values
            // in the meantime.
            _ = _syncService.RefreshStateAsync();
            UpdateSyncStatus();

            // The login page is shown first while the saved session is checked.
            // InitializeAutoLoginAsync marks that page busy.
            CurrentViewModel = _loginViewModel;
            _startup = InitializeAutoLoginAsync();
        }

        /// <summary>What the start-up splash waits for: the check of a saved session.</summary>
        public Task StartupAsync() => _startup;

        /// <summary>
        /// Turns the login page's busy flag on, tries the saved session, and treats any exception
        /// as a failed attempt after logging it. On success it calls the same handler a manual
        /// login raises. Otherwise the login page stays and checks for a newer version. OnUi runs
        /// inline when already on the UI thread and otherwise waits for the dispatcher.
        /// </summary>
        private async Task InitializeAutoLoginAsync()
        {
            OnUi(() => _loginViewModel.IsLoading = true);
            bool success;
            try
            {
                success = await _supabaseService.TryAutoLoginAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Gagal memeriksa sesi tersimpan saat startup");
                success = false;
            }
            OnUi(() =>
            {
                _loginViewModel.IsLoading = false;
                if (success) OnLoginSuccessful(_loginViewModel, EventArgs.Empty);
                // The login screen stays, so it checks for a newer version for its notice.
                else _ = _loginViewModel.RefreshUpdateAsync();
            });
        }

        /// <summary>
        /// Reloads the page on screen by navigating to ActiveRoute again. It does nothing with no
        /// session, during an exam lock, with no route, on an assessment runner, or inside the
        /// throttle window.
        /// </summary>
        private void RefreshCurrentPage()
        {
            if (!IsLoggedIn || IsExamLocked || CurrentUser == null || string.IsNullOrEmpty(ActiveRoute))
                return;
            // The assessment runner's data is cached indefinitely inside its own
            // view model, so re-requesting it would only reset a student's screen.
            if (ActiveRoute.StartsWith("/siswa/asesmen/", StringComparison.OrdinalIgnoreCase))
                return;
            // Bound server load under heavy exam + operator activity: coalesce.
            if (DateTime.UtcNow < _pageRefreshNotBefore)
                return;
            // Example: a refresh accepted at 10:00:00 blocks calls until 10:00:08. A call at
            // 10:00:03 is dropped, not deferred, so the page keeps the 10:00:00 data until a later
            // event arrives.
            _pageRefreshNotBefore = DateTime.UtcNow.AddSeconds(8);
            // When ActiveRoute is a dashboard route, this makes LoadDashboardData skip its
            // 30-second throttle for this one reload.
            _forceDashboardReload = true;
            // NavigateMenu goes through NavigateTo's menu check, so a page opened with
            // requireMenuItem false is refreshed only if its route also appears in the menu.
            NavigateMenu(ActiveRoute);
        }

        /// <summary>
        /// Runs the action synchronously either way. Dispatcher.Invoke blocks the calling thread
        /// until the UI thread has run it. Without an Application the action runs inline on the
        /// caller's thread.
        /// </summary>
        private static void OnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        /// <summary>
        /// Derives the sync texts from IsOnline, IsSyncing, SyncProgress and PendingSyncCount.
        /// Example: online, idle, 3 pending gives "3 perubahan menunggu sinkronisasi" and the
        /// button "Sinkronkan (3)". Offline with none pending gives "Offline". Online and idle with
        /// none pending shows LastSyncMessage, or "Online" when that is null.
        /// </summary>
        private void UpdateSyncStatus()
        {
            HasPendingSync = PendingSyncCount > 0;
            SyncStatusText = IsOnline
                ? (IsSyncing ? $"Menyinkronkan {SyncProgress}%" : PendingSyncCount > 0 ? $"{PendingSyncCount} perubahan menunggu sinkronisasi" : _syncService.LastSyncMessage ?? "Online")
                : PendingSyncCount > 0 ? $"Offline · {PendingSyncCount} perubahan menunggu" : "Offline";
            SyncButtonText = IsSyncing ? $"Menyinkronkan {SyncProgress}%" : PendingSyncCount > 0 ? $"Sinkronkan ({PendingSyncCount})" : "Sinkronkan";
            SyncButtonToolTip = !IsOnline
                ? "Tombol aktif setelah koneksi kembali, lalu mengirim setiap perubahan yang dibuat saat offline."
                : IsSyncing ? SyncProgressDetail
                : PendingSyncCount > 0 ? $"Kirim {PendingSyncCount} perubahan yang dibuat saat offline."
                : "Periksa server dan kirim perubahan yang masih menunggu.";
            // CanSyncNow depends on IsOnline and IsSyncing, which the generated command does not
            // watch, so its enabled state is re-evaluated on every status rebuild.
            SyncNowCommand.NotifyCanExecuteChanged();
        }

        private bool CanSyncNow() => IsOnline && !IsSyncing;

        /// <summary>
        /// interactive: true is passed on every sync that starts from this command.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSyncNow))]
        private Task SyncNowAsync() => _syncService.SyncAsync(interactive: true);

        /// <summary>
        /// A null result means the state could not be determined. The method then returns and keeps
        /// the last known values, so a failed poll neither lifts nor imposes maintenance. The
        /// review flag and the start and end texts are read from the service after the await.
        /// </summary>
        private async Task RefreshMaintenanceAsync()
        {
            var enabled = await _supabaseService.GetMaintenanceEnabledAsync();
            if (enabled == null)
            {
                return;
            }

            OnUi(() =>
            {
                MaintenanceActive = enabled.Value;
                MaintenanceReviewActive = _supabaseService.MaintenanceReviewAllowed;
                MaintenanceFinishText = _supabaseService.MaintenanceEndsAt;
                MaintenanceBeginText = _supabaseService.MaintenanceStartsAt;
            });
        }

        [RelayCommand]
        private async Task StartMaintenanceReviewAsync()
        {
            // Reentrancy guard: a second click while a request is still pending is ignored.
            if (MaintenanceReviewBusy)
            {
                return;
            }

            MaintenanceReviewBusy = true;
            MaintenanceReviewError = "";
            try
            {
                await _supabaseService.StartMaintenanceReviewAsync(MaintenanceReviewKey);
                // Cleared only on success. After a failure the key stays for correction and the
                // exception message is shown.
                MaintenanceReviewKey = "";
                // Polls again so MaintenanceReviewActive picks up the service's
                // MaintenanceReviewAllowed after the review starts.
                await RefreshMaintenanceAsync();
            }
            catch (Exception error)
            {
                MaintenanceReviewError = error.Message;
            }
            finally
            {
                // In finally, so the busy flag clears even when the request or the poll throws.
                MaintenanceReviewBusy = false;
            }
        }

        [RelayCommand]
        private async Task EndMaintenanceReviewAsync()
        {
            // The flag is cleared immediately so the review UI closes before the poll returns. The
            // poll then re-reads all maintenance values.
            _supabaseService.EndMaintenanceReview();
            MaintenanceReviewActive = false;
            await RefreshMaintenanceAsync();
        }

        /// <summary>
        /// Relies on CurrentUser already being set through UserStateChanged. If it is null, the
        /// menu stays empty and NavigateToDashboard returns without a page. The menu is built
        /// before navigation because NavigateTo checks routes against it.
        /// </summary>
        private void OnLoginSuccessful(object? sender, EventArgs e)
        {
            IsLoggedIn = true;
            LoadMenuForCurrentRole();
            DashboardGreeting.Play();
            NavigateToDashboard();
            // Not awaited. The remaining checks run after the dashboard is already on screen.
            FinishLoginSideChecksAsync();
        }

        // Keep the greeting and dashboard first: these follow-up checks are useful,
        // but they should never appear to be what delayed the user's login.
        private async Task FinishLoginSideChecksAsync()
        {
            try
            {
                // Comparing with true treats null (unknown) like false, so an unknown state goes
                // on to the what's-new notes.
                if (await _supabaseService.GetMaintenanceEnabledAsync() == true)
                {
                    OnUi(() => MaintenanceActive = true);
                    // The release notes are skipped while maintenance is active.
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Pemeriksaan pemeliharaan setelah masuk gagal");
            }
            // Also reached after a logged failure of the maintenance check.
            await PresentWhatsNewAsync();
        }

        /// <summary>
        /// Only a null user resets the shell. A non-null user just updates CurrentUser, and the
        /// rest of the login flow runs from LoginSuccessful.
        /// </summary>
        private void OnUserStateChanged(object? sender, Profile? user)
        {
            CurrentUser = user;
            if (user == null)
            {
                IsLoggedIn = false;
                MenuGroups.Clear();
                ActiveRoute = string.Empty;
                _dashboardViewModel = null;
                // Resetting to MinValue means the next session's first dashboard load is never
                // throttled.
                _dashboardLoadedAt = DateTime.MinValue;
                CurrentViewModel = _loginViewModel;
            }
        }

        /// <summary>
        /// Rebuilds the sidebar from scratch. For guru and guru_pendamping the Raport Mid Semester
        /// route is removed from every group, and groups left empty are dropped. Example: a group
        /// holding an item A and the rapor route keeps only A, and a group holding only the rapor
        /// route disappears. The entry may then come back through RevealRaporMenuIfHomeroomAsync.
        /// </summary>
        private void LoadMenuForCurrentRole()
        {
            MenuGroups.Clear();
            if (CurrentUser == null) return;

            var roleKey = RoleKey(CurrentUser.Role);
            var redundantRaport = roleKey is "guru" or "guru_pendamping";
            foreach (var group in MenuConstants.GetMenuByRole(roleKey))
            {
                if (!redundantRaport)
                {
                    MenuGroups.Add(group);
                    continue;
                }

                var filtered = group.Items
                    .Where(item => item.Route != RaporRoute)
                    .ToList();
                if (filtered.Count > 0)
                    MenuGroups.Add(new MenuGroup(group.Label, filtered));
            }
            if (redundantRaport)
                _ = RevealRaporMenuIfHomeroomAsync();
        }

        /// <summary>
        /// Raport Mid Semester is one of the most prominent pages for a wali
        /// kelas. Show its menu entry only when this teacher really owns one
        /// of this school year's classes.
        /// </summary>
        private async Task RevealRaporMenuIfHomeroomAsync()
        {
            if (CurrentUser is not { } user) return;
            // The id is captured before the await so the check on the UI thread can tell whether
            // the session changed meanwhile.
            var userId = user.Id;
            var rooms = await _supabaseService.GetClassRoomsForTeacherAsync(userId);
            // A teacher with no class whose HomeroomTeacherId matches keeps the menu without the
            // entry.
            if (!rooms.Any(r => r.HomeroomTeacherId == userId)) return;
            OnUi(() =>
            {
                // A new login/session can finish this query late; never
                // decorate a menu that no longer belongs to the open session.
                if (CurrentUser is not { } current || current.Id != userId) return;

                // If any group already holds the rapor route, nothing is added, which prevents a
                // second copy when the reveal runs twice.
                if (MenuGroups.SelectMany(group => group.Items)
                    .Any(item => item.Route == RaporRoute)) return;

                // The loop keeps the last matching index, so with several groups labelled RAPORT
                // the last one gets the entry. With none, nothing is added.
                var raportIndex = -1;
                for (var i = 0; i < MenuGroups.Count; i++)
                    if (MenuGroups[i].Label == "RAPORT") raportIndex = i;
                if (raportIndex < 0) return;

                var items = MenuGroups[raportIndex].Items.ToList();
                // The entry goes right after the akademik item, or at the end if there is none.
                // Example: [X, akademik, Y] becomes [X, akademik, entry, Y].
                var akademikIndex = items.FindIndex(item => item.Route == RaporRoute || item.Route == "/guru/raport/akademik");
                var entry = new MenuItem("Raport Mid Semester", RaporRoute, "📄", "Evaluasi tengah semester & TTD digital");
                if (akademikIndex >= 0) items.Insert(akademikIndex + 1, entry);
                else items.Add(entry);
                // Setting an element through the indexer raises a Replace notification on the
                // ObservableCollection, so the sidebar redraws that group.
                MenuGroups[raportIndex] = new MenuGroup(MenuGroups[raportIndex].Label, items);
            });
        }

        /// <summary>
        /// Builds a new dashboard on every call and replaces any previous one. Unknown roles get
        /// the operator dashboard. Login and a finished unlocked assessment call this, while
        /// NavigateTo reuses the kept dashboard instead.
        /// </summary>
        private void NavigateToDashboard()
        {
            if (CurrentUser == null) return;
            _dashboardViewModel = CurrentUser.Role switch
            {
                UserRole.SuperAdmin or UserRole.Operator => new OperatorDashboardViewModel(_supabaseService),
                UserRole.Guru or UserRole.GuruPendamping => new GuruDashboardViewModel(_supabaseService, CurrentUser.Id),
                UserRole.KepalaSekolah => new KepalaDashboardViewModel(_supabaseService),
                UserRole.Tu => new TuDashboardViewModel(_supabaseService),
                UserRole.WaliMurid => new WaliDashboardViewModel(_supabaseService, CurrentUser.Id),
                UserRole.Siswa => CreateSiswaDashboard(),
                _ => (ObservableObject)new OperatorDashboardViewModel(_supabaseService)
            };
            // Dashboard routes come from DashboardRoute, whose fallback "/dashboard" matches the
            // operator dashboard used as the default here.
            ActiveRoute = DashboardRoute(CurrentUser.Role);
            CurrentViewModel = _dashboardViewModel;
            // A freshly built dashboard has no data yet, so it always loads.
            _forceDashboardReload = true;
            // The flag set just above makes this load bypass the 30-second throttle.
            _ = LoadDashboardData();
        }

        /// <summary>
        /// The subscription lets the student dashboard open an assessment runner. The ! relies on
        /// NavigateToDashboard having checked CurrentUser.
        /// </summary>
        private SiswaDashboardViewModel CreateSiswaDashboard()
        {
            var vm = new SiswaDashboardViewModel(_supabaseService, CurrentUser!.Id);
            vm.NavigateToAssessment += OnNavigateToAssessment;
            return vm;
        }

        /// <summary>
        /// Events from this page reach OnNavigateToAssessment with this page as sender, which makes
        /// the runner lock the window.
        /// </summary>
        private GuruPelatihanViewModel CreateGuruPelatihan()
        {
            var vm = new GuruPelatihanViewModel(_supabaseService, CurrentUser!.Id);
            vm.NavigateToAssessment += OnNavigateToAssessment;
            return vm;
        }

        /// <summary>
        /// lockWindow is true only when the sender is a GuruPelatihanViewModel. Requests from the
        /// student dashboard or the command run unlocked.
        /// </summary>
        private void OnNavigateToAssessment(object? sender, Guid assessmentId) =>
            NavigateToAssessmentTaking(assessmentId, sender is GuruPelatihanViewModel);

        [RelayCommand]
        private void NavigateToAssessmentTaking(Guid assessmentId) =>
            NavigateToAssessmentTaking(assessmentId, false);

        /// <summary>
        /// Builds a new runner for each request and wires its events. It sets ActiveRoute under the
        /// /siswa/asesmen/ prefix that RefreshCurrentPage skips, so a refresh never resets the
        /// runner.
        /// </summary>
        private void NavigateToAssessmentTaking(Guid assessmentId, bool lockWindow)
        {
            if (CurrentUser == null) return;
            var vm = new AssessmentTakingViewModel(_supabaseService, assessmentId, CurrentUser.Id, lockWindow);
            // Back to the menu (e.g. PIN not entered) must not leave the window
            // stuck in exam mode; a navigation swaps the page, disposing the runner.
            vm.ExamInterrupted += (_, _) =>
            {
                // This only unlocks. The runner stays on screen until the next navigation replaces
                // it, and OnCurrentViewModelChanging then disposes it.
                IsExamLocked = false;
            };
            vm.ExamFinished += (_, _) =>
            {
                // A locked practice run returns to the practice list. An unlocked run returns to a
                // newly built dashboard.
                if (lockWindow)
                    EndExamLock();
                else
                    NavigateToDashboard();
            };
            // The lock is set before the page swap, so the chrome hides and any release dialog
            // closes (OnIsExamLockedChanged) before the runner appears.
            if (lockWindow)
                IsExamLocked = true;
            CurrentViewModel = vm;
            ActiveRoute = $"/siswa/asesmen/{assessmentId}";
            _ = vm.InitializeAsync();
        }

        /// <summary>
        /// Clears the lock first, then sets the route and page directly instead of using
        /// NavigateTo, so the practice list opens without the menu check.
        /// </summary>
        private void EndExamLock()
        {
            IsExamLocked = false;
            // Return to the assessment list (now showing the result) rather than the dashboard.
            if (CurrentUser == null) return;
            ActiveRoute = "/guru/asesmen-pelatihan";
            var vm = CreateGuruPelatihan();
            CurrentViewModel = vm;
            _ = vm.InitializeAsync();
        }

        /// <summary>
        /// Example: data loaded at 10:00:00. A visit at 10:00:20 without the force flag is skipped,
        /// while one at 10:00:31 reloads. The timestamp is taken when loading starts, not when it
        /// ends.
        /// </summary>
        private async Task LoadDashboardData()
        {
            // Keep the fast dashboard, but do not let one hour of open-app time fall
            // hopelessly behind the server when somebody creates data elsewhere.
            if (!_forceDashboardReload &&
                (DateTime.UtcNow - _dashboardLoadedAt).TotalSeconds < 30)
                return;
            _forceDashboardReload = false;
            _dashboardLoadedAt = DateTime.UtcNow;

            // Dispatches on the concrete dashboard type. A null dashboard or any other type loads
            // nothing.
            switch (_dashboardViewModel)
            {
                case OperatorDashboardViewModel operatorDashboard:
                    await operatorDashboard.InitializeAsync();
                    break;
                case GuruDashboardViewModel guruDashboard:
                    await guruDashboard.InitializeAsync();
                    break;
                case KepalaDashboardViewModel kepalaDashboard:
                    await kepalaDashboard.InitializeAsync();
                    break;
                case TuDashboardViewModel tuDashboard:
                    await tuDashboard.InitializeAsync();
                    break;
                case WaliDashboardViewModel waliDashboard:
                    await waliDashboard.InitializeAsync();
                    break;
                case SiswaDashboardViewModel siswaDashboard:
                    await siswaDashboard.InitializeAsync();
                    break;
            }
        }

        /// <summary>
        /// Hides the banner only until a check reports a different version.
        /// </summary>
        [RelayCommand]
        private void DismissUpdateNotice() => IsUpdateNoticeDismissed = true;

        [RelayCommand]
        private void OpenReleaseLog()
        {
            // Nothing opens without a known update or during an exam. ReleaseNotes keeps whatever
            // the last fill put there.
            if (!UpdateAvailable || IsExamLocked) return;
            ReleaseDialogIsUpdate = true;
            ReleaseDialogTitle = "Pembaruan tersedia";
            ReleaseDialogVersion = $"Versi {AppUpdateService.CurrentVersion}  →  {AvailableVersion}";
            ReleaseDialogMessage = UpdateMessage;
            ShowReleaseDialog = true;
        }

        [RelayCommand]
        private void DismissReleaseDialog() => ShowReleaseDialog = false;

        [RelayCommand]
        private async Task ConfirmReleaseDialogAsync()
        {
            // For the update dialog this starts the download, and the dialog stays open with its
            // button showing progress. For any other dialog, including the manual check's results,
            // it records the running version as seen, so PresentWhatsNewAsync will not show that
            // version's notes again.
            if (ReleaseDialogIsUpdate)
            {
                await DownloadAndInstallAsync();
            }
            else
            {
                SolleDex.Services.ReleaseLog.MarkSeen(AppUpdateService.CurrentVersion);
                ShowReleaseDialog = false;
            }
        }

        /// <summary>
        /// Fills the notes and dialog fields even when the dialog is not opened, so a later
        /// OpenReleaseLog shows these notes.
        /// </summary>
        private void OpenUpdateLog(DesktopRelease release, bool autoShow)
        {
            // Server notes are authoritative. The bundled log is only an offline
            // fallback for this exact version.
            SolleDex.Services.ReleaseLog.Fill(ReleaseNotes, release.Notes);
            OnPropertyChanged(nameof(HasReleaseNotes));
            ReleaseDialogIsUpdate = true;
            ReleaseDialogTitle = "Pembaruan tersedia";
            ReleaseDialogMessage = release.Message;
            ReleaseDialogVersion = $"Versi {AppUpdateService.CurrentVersion}  →  {release.Version}";
            // _updateLogShownFor is recorded only when the dialog actually opens, so a skipped
            // automatic showing can still happen on a later check.
            if (!autoShow || IsExamLocked) return;
            _updateLogShownFor = release.Version;
            ShowReleaseDialog = true;
        }

        /// <summary>First launch of a fresh install: show that launch's notes once.</summary>
        private async Task PresentWhatsNewAsync()
        {
            // Shows either a required update or the running version's notes, at most once per
            // version as tracked by ReleaseLog's seen marker.
            if (IsExamLocked) return;
            IReadOnlyList<string> notes = Array.Empty<string>();
            DesktopRelease? published = null;
            try
            {
                published = await _updates.GetPublishedAsync();
                // Server notes count only when the published version equals the running version
                // exactly.
                if (published != null && string.Equals(published.Version, AppUpdateService.CurrentVersion, StringComparison.Ordinal))
                    notes = published.Notes;
            }
            catch (Exception ex) { Log.Warning(ex, "Catatan pembaruan dari server tidak bisa dimuat"); }

            // A required update shows the update dialog instead of the what's-new notes, whether
            // or not those notes were seen. The check sets the update state (banner and version)
            // that the dialog's download needs; it reuses the result just fetched.
            if (_updates.IsUpdateRequired && published != null)
            {
                // CheckForAppUpdateAsync may already open the dialog itself. The explicit call
                // after it opens the dialog even when _updateLogShownFor already matches.
                await CheckForAppUpdateAsync();
                OnUi(() => OpenUpdateLog(published, autoShow: true));
                return;
            }

            // Notes already marked seen for this version end the method.
            if (ReleaseLog.ReadSeen() == AppUpdateService.CurrentVersion) return;
            // The bundled notes are used only when the bundled log's Version matches the running
            // version exactly.
            if (notes.Count == 0 && string.Equals(AppUpdateService.CurrentVersion, SolleDex.Services.ReleaseLog.Version, StringComparison.Ordinal))
                notes = SolleDex.Services.ReleaseLog.Notes;
            if (notes.Count == 0) return;

            OnUi(() =>
            {
                // Checked again on the UI thread: a lock or dialog that appeared while the server
                // was queried takes precedence.
                if (IsExamLocked || ShowReleaseDialog) return;
                SolleDex.Services.ReleaseLog.Fill(ReleaseNotes, notes);
                OnPropertyChanged(nameof(HasReleaseNotes));
                ReleaseDialogIsUpdate = false;
                ReleaseDialogTitle = "Yang baru";
                ReleaseDialogMessage = "";
                ReleaseDialogVersion = $"Versi {AppUpdateService.CurrentVersion}";
                ShowReleaseDialog = true;
            });
        }

        [RelayCommand]
        private async Task DownloadAndInstallAsync()
        {
            // The guards also stop a second click from starting a parallel download.
            if (!UpdateAvailable || IsDownloadingUpdate || IsExamLocked) return;
            IsDownloadingUpdate = true;
            UpdateError = "";
            DownloadProgress = 0;
            DownloadDetail = "";
            UpdateBannerText = "Mengunduh pembaruan…";
            try
            {
                // Progress<T> posts callbacks to the context captured when it is created. OnUi
                // additionally ensures the properties are set on the UI thread.
                var progress = new Progress<DownloadSnapshot>(snapshot => OnUi(() =>
                {
                    DownloadProgress = snapshot.Percent;
                    DownloadDetail = snapshot.Detail;
                    UpdateBannerText = $"Mengunduh {snapshot.Detail}";
                }));
                var installerPath = await _updates.DownloadAsync(progress);
                UpdateBannerText = "Unduhan selesai. Aplikasi akan tertutup untuk memasang versi baru.";
                // The completion text stays on screen for 700 ms before the installer launches and
                // the app shuts down.
                await Task.Delay(700);
                _updates.LaunchInstaller(installerPath);
                Application.Current?.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Pemasangan pembaruan desktop gagal");
                // InvalidOperationException messages are shown as they are. Any other failure gets
                // a generic text.
                UpdateError = ex is InvalidOperationException ? ex.Message : "Gagal mengunduh pembaruan.";
                IsDownloadingUpdate = false;
                // The banner returns to the availability text and the flag is reset, so the
                // download can be tried again.
                UpdateBannerText = string.IsNullOrWhiteSpace(AvailableVersion) ? "" : $"Versi {AvailableVersion} tersedia.";
            }
        }

        /// <summary>
        /// A null release means the running version is current. Otherwise the method records the
        /// version and message, brings back a dismissed banner when the version changed, and opens
        /// the update dialog once per version.
        /// </summary>
        private async Task CheckForAppUpdateAsync()
        {
            if (IsExamLocked) return;
            try
            {
                var release = await _updates.CheckAsync();
                OnUi(() =>
                {
                    if (release is null)
                    {
                        UpdateAvailable = false;
                        VersionHint = "Sudah versi terbaru";
                        return;
                    }
                    // Example: with the notice dismissed for version A, another report of A keeps
                    // it hidden, while a report of B shows the banner again.
                    if (!string.Equals(AvailableVersion, release.Version, StringComparison.Ordinal))
                        IsUpdateNoticeDismissed = false;
                    AvailableVersion = release.Version;
                    UpdateMessage = release.Message;
                    UpdateAvailable = true;
                    VersionHint = "";
                    OpenUpdateLog(release, autoShow: _updateLogShownFor != release.Version);
                    // During a download the progress callback owns the banner text, so it is not
                    // overwritten here.
                    if (!IsDownloadingUpdate)
                        UpdateBannerText = string.IsNullOrWhiteSpace(release.Message)
                            ? $"Versi {release.Version} tersedia."
                            : $"Versi {release.Version} tersedia. {release.Message}";
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Pemeriksaan pembaruan desktop gagal");
                // A failure changes only the hint. UpdateAvailable and the banner keep their
                // earlier values.
                OnUi(() => VersionHint = "Gagal memeriksa pembaruan. Coba lagi saat terhubung ke internet.");
            }
        }

        /// <summary>
        /// Same steps as CheckForAppUpdateAsync, but the user always sees a dialog: the update
        /// offer, an up-to-date message or a failure message.
        /// </summary>
        [RelayCommand]
        private async Task ForceCheckUpdateAsync()
        {
            IsAccountMenuOpen = false;
            if (IsExamLocked) return;
            try
            {
                var release = await _updates.CheckAsync();
                OnUi(() =>
                {
                    if (release is null)
                    {
                        UpdateAvailable = false;
                        VersionHint = "Sudah versi terbaru";
                        ReleaseDialogIsUpdate = false;
                        ReleaseDialogTitle = "Pembaruan Aplikasi";
                        ReleaseDialogVersion = $"Versi {AppUpdateService.CurrentVersion}";
                        ReleaseDialogMessage = "Anda sudah menggunakan versi terbaru.";
                        ShowReleaseDialog = true;
                        return;
                    }

                    if (!string.Equals(AvailableVersion, release.Version, StringComparison.Ordinal))
                        IsUpdateNoticeDismissed = false;
                    AvailableVersion = release.Version;
                    UpdateMessage = release.Message;
                    UpdateAvailable = true;
                    VersionHint = "";
                    OpenUpdateLog(release, autoShow: true);
                    if (!IsDownloadingUpdate)
                        UpdateBannerText = string.IsNullOrWhiteSpace(release.Message)
                            ? $"Versi {release.Version} tersedia."
                            : $"Versi {release.Version} tersedia. {release.Message}";
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Pemeriksaan pembaruan desktop gagal");
                OnUi(() =>
                {
                    VersionHint = "Gagal memeriksa pembaruan";
                    ReleaseDialogIsUpdate = false;
                    ReleaseDialogTitle = "Pemeriksaan pembaruan gagal";
                    ReleaseDialogVersion = $"Versi {AppUpdateService.CurrentVersion}";
                    ReleaseDialogMessage = "Tidak dapat menghubungi server pembaruan. Periksa koneksi internet lalu coba lagi.";
                    ShowReleaseDialog = true;
                });
            }
        }

        /// <summary>
        /// Maps the role to its settings route and skips the menu check, because the account menu
        /// offers settings even where the sidebar may not list them.
        /// </summary>
        [RelayCommand]
        private void OpenAccountSettings()
        {
            IsAccountMenuOpen = false;
            if (CurrentUser == null) return;
            var route = CurrentUser.Role switch
            {
                UserRole.SuperAdmin or UserRole.Operator => "/dashboard/settings",
                UserRole.KepalaSekolah => "/kepala/settings",
                UserRole.Tu => "/tu/settings",
                UserRole.Guru or UserRole.GuruPendamping => "/guru/settings",
                UserRole.WaliMurid => "/wali/settings",
                UserRole.Siswa => "/siswa/settings",
                _ => "/dashboard/settings"
            };
            NavigateTo(route, requireMenuItem: false);
        }

        [RelayCommand]
        private void NavigateMenu(string route) => NavigateTo(route);

        private void NavigateTo(string route, bool requireMenuItem = true)
        {
            // The account menu closes on every navigation attempt, including ones rejected below.
            IsAccountMenuOpen = false;
            if (IsExamLocked || string.IsNullOrWhiteSpace(route) || CurrentUser == null)
                return;
            // Example: a teacher requesting "/dashboard/users", which is absent from that
            // teacher's menu, is ignored and the page does not change.
            if (requireMenuItem &&
                !MenuGroups.SelectMany(group => group.Items).Any(item => item.Route == route))
                return;
            ActiveRoute = route;
            // Dashboard routes reuse the kept dashboard and rebuild it only after it was cleared.
            if (IsDashboardRoute(route))
            {
                if (_dashboardViewModel == null)
                    NavigateToDashboard();
                else
                    CurrentViewModel = _dashboardViewModel;
                // Subject to the 30-second throttle unless the force flag is set.
                _ = LoadDashboardData();
                return;
            }
            // A new page view model is built on every navigation, even to the route already open,
            // so reopening a page reloads it. Unmatched routes get a placeholder page.
            var vm = route switch
            {
                "/dashboard/pendataan-guru" => (ObservableObject)new NativeAdminViewModel(_supabaseService, "enrollment", "Pendataan Guru"),
                "/tu/agenda-kegiatan" or "/guru/agenda-kegiatan" => new NativeAdminViewModel(_supabaseService, "activityAgenda", "Agenda Kegiatan"),
                "/tu/hari-libur" => new NativeAdminViewModel(_supabaseService, "teacherHolidays", "Hari Libur Guru"),
                "/tu/status-absensi" => new NativeAdminViewModel(_supabaseService, "attendanceStatus", "Status Absensi Guru"),
                "/tu/mesin-absensi" => new NativeAdminViewModel(_supabaseService, "attendanceAdmin", "Mesin dan Absensi Guru"),
                "/guru/settings" => new NativeAdminViewModel(_supabaseService, "teacherSettings", "Pengaturan Profil Guru"),
                "/wali/settings" => new SettingsViewModel(_supabaseService),
                "/kepala/kehadiran" or "/dashboard/kehadiran" or "/guru/kehadiran" =>
                    new TeacherAttendanceViewModel(_supabaseService, CurrentUser, false),
                "/tu/kehadiran" => new TuAttendanceViewModel(_supabaseService, TuAttendanceKind.Guru)
                {
                    TeacherWorkspace = AbsensiWorkspace.Perizinan
                },
                "/dashboard/users" => new UsersManagementViewModel(_supabaseService),
                "/dashboard/classes" => new ClassesManagementViewModel(_supabaseService),
                "/dashboard/teachers" => new NativeAdminViewModel(_supabaseService, "teachers", "Data dan Akun Guru"),
                "/dashboard/students" => new StudentsManagementViewModel(_supabaseService),
                "/dashboard/promotions" => new AcademicReportViewModel(_supabaseService, promotions: true),
                "/dashboard/alumni" => new AcademicReportViewModel(_supabaseService, alumni: true),
                "/dashboard/ekskul" => new ExtracurricularsViewModel(_supabaseService),
                "/dashboard/subjects" => new SubjectsManagementViewModel(_supabaseService),
                "/kepala/progres-nilai" or
                "/dashboard/input-nilai" => new OperatorNilaiLiveViewModel(_supabaseService),
                "/dashboard/academic-years" or "/dashboard/academic" => new AcademicYearsViewModel(_supabaseService),
                // Bank Soal for staff is the same question-editor overview as a
                // teacher's Asesmen, just without the "my work only" filter.
                "/dashboard/asesmen" or "/dashboard/bank-soal" => new BankSoalViewModel(_supabaseService, teacherId: null),
                "/dashboard/live-asesmen" => new LiveAsesmenViewModel(_supabaseService, allTeachers: true),
                "/dashboard/persetujuan-ujian" => new PersetujuanResetLoginViewModel(_supabaseService),
                "/dashboard/rpm" => new OperatorRpmViewModel(_supabaseService),
                "/dashboard/export-rekap" => new ExportRekapViewModel(_supabaseService, CurrentUser!.Id, schoolWide: true),
                "/dashboard/calendar" or "/dashboard/kalender" => new KalenderViewModel(_supabaseService),
                "/dashboard/settings" => new SettingsViewModel(_supabaseService),
                "/guru/classes" => new TeacherClassesViewModel(_supabaseService, CurrentUser!.Id),
                "/guru/data-siswa" => new TeacherClassesViewModel(_supabaseService, CurrentUser!.Id, true),
                "/guru/nilai-sts" => new NilaiStsViewModel(_supabaseService, CurrentUser!.Id),
                RaporRoute or
                "/guru/rapor" or
                "/dashboard/raport/mid-semester" => new AcademicReportViewModel(_supabaseService, midSemester: true),
                "/kepala/ttd-digital" or "/guru/ttd-digital" or "/dashboard/ttd-digital" => new AcademicReportViewModel(_supabaseService, uploadSignature: true),
                "/kepala/antrian-ttd" => new AcademicReportViewModel(_supabaseService, signatureQueue: true),
                "/wali/arsip-rapor" => new AcademicReportViewModel(_supabaseService, studentReportArchive: true),
                "/guru/raport/akademik" or "/kepala/raport/akademik" or "/dashboard/raport/akademik" => new AcademicReportViewModel(_supabaseService),
                "/dashboard/jadwal-mapel" => new AcademicReportViewModel(_supabaseService, lessonSchedule: true),
                "/guru/jadwal-piket" => new MyDutyViewModel(_supabaseService, CurrentUser!),
                "/tu/jadwal-piket" => new TeacherAttendanceViewModel(_supabaseService, CurrentUser!, true),
                "/guru/raport/bintang-prestasi" or "/kepala/raport/bintang-prestasi" or "/dashboard/raport/bintang-prestasi" => new AcademicReportViewModel(_supabaseService, starAwards: true),
                "/guru/asesmen-guru" or "/guru/asesmen" => new BankSoalViewModel(_supabaseService, CurrentUser!.Id, true),
                "/guru/asesmen-pelatihan" => CreateGuruPelatihan(),
                "/guru/riwayat-asesmen" or "/guru/live-asesmen" => new LiveAsesmenViewModel(_supabaseService, CurrentUser!.Id, true),
                // Tolak akses login 3× for each of the teacher's own asesmen.
                "/guru/persetujuan-ujian" => new PersetujuanResetLoginViewModel(_supabaseService, CurrentUser!.Id),
                "/guru/monitoring" => new TeacherMonitoringViewModel(_supabaseService, CurrentUser!.Id),
                "/guru/informasi" => new TeacherInformationViewModel(_supabaseService, CurrentUser!.Id),
                "/guru/export-rekap" => new ExportRekapViewModel(_supabaseService, CurrentUser!.Id),
                "/guru/notifikasi" => new NotificationViewModel(_supabaseService, CurrentUser!.Id),
                "/guru/rpm" => new GuruRpmViewModel(_supabaseService, CurrentUser!.Id),
                "/kepala/profile" or "/guru/profile" or "/wali/profile" or "/tu/profil" => new ProfileViewModel(_supabaseService, CurrentUser!.Id),
                "/siswa/settings" or "/tu/settings" => new SettingsViewModel(_supabaseService),
                "/kepala/guru" => new KepalaGuruDirectoryViewModel(_supabaseService),
                "/kepala/aktivitas-guru" => new KepalaTeacherActivityViewModel(_supabaseService),
                "/kepala/rpm" => new KepalaRpmViewModel(_supabaseService, CurrentUser!.Id),
                "/kepala/rapor" or "/kepala/raport/mid-semester" => new AcademicReportViewModel(_supabaseService, signatureQueue: true),
                "/kepala/kelas" => new KepalaDirectoryViewModel(_supabaseService, KepalaDirectoryPage.Classes),
                "/kepala/aktivitas-wali" => new KepalaDirectoryViewModel(_supabaseService, KepalaDirectoryPage.GuardianMonitoring),
                "/kepala/pengingat-monitoring" => new PengingatMonitoringViewModel(_supabaseService),
                "/kepala/settings" => new SettingsViewModel(_supabaseService),
                "/tu/absensi-siswa" => new TuAttendanceViewModel(_supabaseService, TuAttendanceKind.Siswa),
                "/guru/absensi-siswa" => new TuAttendanceViewModel(_supabaseService, TuAttendanceKind.Siswa),
                "/tu/absensi-guru" => new TuAttendanceViewModel(_supabaseService, TuAttendanceKind.Guru),
                "/siswa/data" => new StudentProfileViewModel(_supabaseService, CurrentUser!.Id),
                "/wali/hasil-asesmen" => new GuardianResultsViewModel(_supabaseService, CurrentUser!.Id),
                "/wali/monitoring" => new GuardianMonitoringViewModel(_supabaseService, CurrentUser!.Id),
                "/wali/link-nisn" => new LinkNisnViewModel(_supabaseService, CurrentUser!.Id),
                "/wali/notifikasi" => new NotificationViewModel(_supabaseService, CurrentUser!.Id),
                _ => new PlaceholderPageViewModel("Halaman tidak ditemukan", "Rute menu tidak dikenal.", "⚠️")
            };
            // The assignment triggers OnCurrentViewModelChanging, which disposes the previous
            // runner or live page.
            CurrentViewModel = vm;

            // Starts loading for the page types listed here without awaiting, so navigation
            // returns at once. A page type with no case here gets no InitializeAsync call from
            // this method.
            switch (vm)
            {
                case UsersManagementViewModel users:
                    users.InitializeAsync();
                    break;
                case ClassesManagementViewModel classes:
                    classes.InitializeAsync();
                    break;
                case TeachersManagementViewModel teachers:
                    teachers.InitializeAsync();
                    break;
                case StudentsManagementViewModel students:
                    students.InitializeAsync();
                    break;
                case ExtracurricularsViewModel extracurriculars:
                    extracurriculars.InitializeAsync();
                    break;
                case SubjectsManagementViewModel subjects:
                    subjects.InitializeAsync();
                    break;
                case AcademicYearsViewModel academicYears:
                    academicYears.InitializeAsync();
                    break;
                case TeacherClassesViewModel teacherClasses:
                    teacherClasses.InitializeAsync();
                    break;
                case TeacherMonitoringViewModel teacherMonitoring:
                    teacherMonitoring.InitializeAsync();
                    break;
                case TeacherInformationViewModel teacherInformation:
                    teacherInformation.InitializeAsync();
                    break;
                case NotificationViewModel notification:
                    notification.InitializeAsync();
                    break;
                case ExportRekapViewModel exportRekap:
                    exportRekap.InitializeAsync();
                    break;
                case PengingatMonitoringViewModel pengingat:
                    pengingat.InitializeAsync();
                    break;
                case LinkNisnViewModel link:
                    link.InitializeAsync();
                    break;
                case GuardianResultsViewModel guardianResults:
                    guardianResults.InitializeAsync();
                    break;
                case GuardianMonitoringViewModel guardianMonitoring:
                    guardianMonitoring.InitializeAsync();
                    break;
                case BankSoalViewModel bankSoal:
                    bankSoal.InitializeAsync();
                    break;
                case ProfileViewModel profile:
                    profile.InitializeAsync();
                    break;
                case SettingsViewModel settings:
                    settings.InitializeAsync();
                    break;
                case KepalaGuruDirectoryViewModel kepalaGuru:
                    kepalaGuru.InitializeAsync();
                    break;
                case KepalaTeacherActivityViewModel kepalaAktivitasGuru:
                    kepalaAktivitasGuru.InitializeAsync();
                    break;
                case OperatorRpmViewModel operatorRpm:
                    operatorRpm.InitializeAsync();
                    break;
                case GuruRpmViewModel guruRpm:
                    guruRpm.InitializeAsync();
                    break;
                case GuruPelatihanViewModel guruPelatihan:
                    guruPelatihan.InitializeAsync();
                    break;
                case KepalaRpmViewModel kepalaRpm:
                    kepalaRpm.InitializeAsync();
                    break;
                case KepalaRaporViewModel raport:
                    raport.InitializeAsync();
                    break;
                case NilaiStsViewModel nilaiSts:
                    nilaiSts.InitializeAsync();
                    break;
                case RaporKelasViewModel rapor:
                    rapor.InitializeAsync();
                    break;
                case TuDashboardViewModel tuDashboard:
                    tuDashboard.InitializeAsync();
                    break;
                case MyDutyViewModel myDuty:
                    myDuty.InitializeAsync();
                    break;
                case TeacherAttendanceViewModel teacherAttendance:
                    teacherAttendance.InitializeAsync();
                    break;
                case TuAttendanceViewModel attendance:
                    attendance.InitializeAsync();
                    break;
                case KepalaDirectoryViewModel directory:
                    directory.InitializeAsync();
                    break;
                case LiveAsesmenViewModel liveAsesmen:
                    liveAsesmen.InitializeAsync();
                    break;
                case RoleCollectionViewModel collection:
                    collection.InitializeAsync();
                    break;
            }
        }

        /// <summary>
        /// Refused during an exam lock. The backend logout is awaited before local state is
        /// cleared, and the login page is shown last.
        /// </summary>
        [RelayCommand]
        public async Task LogoutAsync()
        {
            if (IsExamLocked)
                return;
            IsAccountMenuOpen = false;
            await _supabaseService.LogoutAsync();
            CurrentUser = null;
            IsLoggedIn = false;
            MenuGroups.Clear();
            ActiveRoute = string.Empty;
            _dashboardViewModel = null;
            CurrentViewModel = _loginViewModel;
        }

        /// <summary>
        /// Exact matches only. "/guru/classes", for example, is not a dashboard route.
        /// </summary>
        private static bool IsDashboardRoute(string route) =>
            route == "/dashboard" || route == "/guru" || route == "/kepala" || route == "/wali" || route == "/siswa" || route == "/tu";

        /// <summary>
        /// Unknown roles fall back to "/dashboard", matching the operator dashboard
        /// NavigateToDashboard builds for them.
        /// </summary>
        private static string DashboardRoute(UserRole role) => role switch
        {
            UserRole.SuperAdmin or UserRole.Operator => "/dashboard",
            UserRole.KepalaSekolah => "/kepala",
            UserRole.Tu => "/tu",
            UserRole.Guru or UserRole.GuruPendamping => "/guru",
            UserRole.Siswa => "/siswa",
            UserRole.WaliMurid => "/wali",
            _ => "/dashboard"
        };

        /// <summary>
        /// Keys passed to MenuConstants.GetMenuByRole. An unknown role yields an empty string.
        /// </summary>
        private static string RoleKey(UserRole role) => role switch
        {
            UserRole.SuperAdmin => "super_admin",
            UserRole.Operator => "operator",
            UserRole.KepalaSekolah => "kepala_sekolah",
            UserRole.Tu => "tu",
            UserRole.Guru => "guru",
            UserRole.GuruPendamping => "guru_pendamping",
            UserRole.Siswa => "siswa",
            UserRole.WaliMurid => "wali_murid",
            _ => string.Empty
        };

        /// <summary>
        /// Runs before the property changes, with both the old and the new value available.
        /// </summary>
        partial void OnCurrentViewModelChanging(ObservableObject? oldValue, ObservableObject? newValue)
        {
            // Swapping the page away from an assessment runner disposes it. This is why
            // ExamInterrupted can leave the page as it is: the next navigation cleans up the
            // runner. Setting the same runner again is skipped so the page in view is never
            // disposed. The live page is disposed the same way: WPF reuses its view when the same
            // menu item is opened again, so the view's Unloaded never stops the old page's polling.
            if (!ReferenceEquals(oldValue, newValue) && oldValue is AssessmentTakingViewModel runner)
                runner.Dispose();
            if (!ReferenceEquals(oldValue, newValue) && oldValue is LiveAsesmenViewModel live)
                live.Dispose();
        }

        /// <summary>
        /// The hooks below renotify the computed properties that depend on each changed field,
        /// because the generator only notifies the field's own property.
        /// </summary>
        partial void OnUpdateAvailableChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowUpdateBanner));
        }

        partial void OnIsDownloadingUpdateChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowUpdateBanner));
            OnPropertyChanged(nameof(DownloadButtonText));
            OnPropertyChanged(nameof(ReleaseDialogActionText));
            OnPropertyChanged(nameof(ShowReleaseLater));
        }

        partial void OnDownloadProgressChanged(double value)
        {
            OnPropertyChanged(nameof(DownloadButtonText));
            OnPropertyChanged(nameof(ReleaseDialogActionText));
        }

        partial void OnIsUpdateNoticeDismissedChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowUpdateBanner));
        }

        partial void OnReleaseDialogIsUpdateChanged(bool value)
        {
            OnPropertyChanged(nameof(ReleaseDialogActionText));
            OnPropertyChanged(nameof(ShowReleaseLater));
        }

        partial void OnIsLoggedInChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowAppChrome));
            OnPropertyChanged(nameof(ShowSyncProgress));
            OnPropertyChanged(nameof(ShowUpdateBanner));
        }

        partial void OnIsExamLockedChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowAppChrome));
            OnPropertyChanged(nameof(ShowSyncProgress));
            OnPropertyChanged(nameof(ShowUpdateBanner));
            // Entering an exam lock closes any open release dialog. Leaving the lock does not
            // reopen it.
            if (value)
                ShowReleaseDialog = false;
        }
    }
}
