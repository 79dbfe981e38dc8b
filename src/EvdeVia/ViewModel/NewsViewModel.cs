/*
 * Fetches news items from a news service, sorts them newest first, splits them into general news
 * and patch notes, and exposes them to a WPF view together with loading, fault and error-message
 * state. General news is also shown as featured news, in pages of three with wrap-around previous
 * and next commands; each page change rebuilds the visible page and selects its first item. The
 * service-taking constructor starts a load, and every culture change starts another. A shared
 * version counter lets only the newest load write results, and all state changes are run on the UI
 * dispatcher. News and support links open through the shell, and a message box reports any
 * failure.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvdeVia.Model;
using EvdeVia.Services;
using EvdeVia.Services.Interfaces;
using EvdeVia.UI.Services;
using EvdeVia.UI.Controls.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Common;

namespace EvdeVia.ViewModel
{
    public partial class NewsViewModel : ObservableObject
    {
        private readonly INewsService _newsService;
        private readonly IDialogService _dialogService;
        private readonly LocalizationService _localizationService;

        /// <summary>
        /// IsSuccessfullyCompleted gates the Has and IsPatchNotesEmpty flags and the featured and
        /// view-all commands, so its attributes re-raise their notifications and CanExecute checks
        /// whenever it changes.
        /// </summary>
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _isFaulted;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFeaturedNews), nameof(HasNews), nameof(HasPatchNotes), nameof(IsPatchNotesEmpty))]
        [NotifyCanExecuteChangedFor(nameof(PreviousFeaturedNewsCommand), nameof(NextFeaturedNewsCommand), nameof(OpenFeaturedNewsCommand), nameof(ViewAllNewsCommand))]
        private bool _isSuccessfullyCompleted;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Collections are always replaced, never mutated, because these attributes only fire on
        /// assignment; adding items to the existing instance would leave HasNews and
        /// ViewAllNewsCommand stale.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNews))]
        [NotifyCanExecuteChangedFor(nameof(ViewAllNewsCommand))]
        private ObservableCollection<NewsModel> _generalNews = new();

        /// <summary>
        /// Assigning a new collection runs OnFeaturedNewsChanged, which resets paging to the first
        /// page.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<NewsModel> _featuredNews = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFeaturedNews))]
        [NotifyCanExecuteChangedFor(nameof(OpenFeaturedNewsCommand))]
        private NewsModel? _selectedFeaturedNews;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPatchNotes), nameof(IsPatchNotesEmpty))]
        private ObservableCollection<NewsModel> _patchNotes = new();

        [ObservableProperty]
        private ObservableCollection<NewsModel> _recentNews = new();

        [ObservableProperty]
        private ObservableCollection<NewsModel> _allNews = new();

        [ObservableProperty]
        private bool _isAllNewsOpen;

        [ObservableProperty]
        private string _contactSupportUrl = string.Empty;

        [ObservableProperty]
        private string _hyperlinkSupportText = string.Empty;

        /// <summary>
        /// _newsPageIndex is zero-based and kept inside the page count by SelectNewsPage;
        /// _loadVersion is bumped once per load and compared before every write of that load's
        /// results.
        /// </summary>
        private const int NewsPageSize = 3;
        private int _newsPageIndex;
        private int _loadVersion;

        /// <summary>
        /// The value is -1 for previous, 1 for next and 0 for a reset. It raises no change
        /// notification and is set before SelectNewsPage replaces RecentNews, so it is already
        /// current when that change is announced.
        /// </summary>
        public int NewsSlideDirection { get; private set; }

        /// <summary>
        /// Ceiling division: 7 items give (7 + 2) / 3 = 3 pages; 3 items give 1 page; 0 items give
        /// 0 pages.
        /// </summary>
        private int NewsPageCount => (FeaturedNews.Count + NewsPageSize - 1) / NewsPageSize;

        public bool HasFeaturedNews => IsSuccessfullyCompleted && SelectedFeaturedNews is not null;

        public bool HasNews => IsSuccessfullyCompleted && GeneralNews.Count > 0;

        public bool HasPatchNotes => IsSuccessfullyCompleted && PatchNotes.Count > 0;

        public bool IsPatchNotesEmpty => IsSuccessfullyCompleted && PatchNotes.Count == 0;

        /// <summary>
        /// On the second of three pages this reads "02  /  03". It has no notification of its own;
        /// SelectNewsPage raises one after moving the index.
        /// </summary>
        public string FeaturedPageLabel => NewsPageCount == 0
            ? "00  /  00"
            : $"{_newsPageIndex + 1:00}  /  {NewsPageCount:00}";

        partial void OnFeaturedNewsChanged(ObservableCollection<NewsModel> value)
        {
            // A new set of featured items always starts on page 0 with no slide direction. Both
            // paging commands are re-evaluated because the page count may have changed.
            NewsSlideDirection = 0;
            SelectNewsPage(0);
            PreviousFeaturedNewsCommand.NotifyCanExecuteChanged();
            NextFeaturedNewsCommand.NotifyCanExecuteChanged();
        }

        public NewsViewModel()
        {
        }

        public NewsViewModel(
            INewsService newsService,
            IDialogService dialogService,
            LocalizationService localizationService)
        {
            _newsService = newsService;
            _dialogService = dialogService;
            _localizationService = localizationService;

            // The handler is attached here and never detached in this class.
            _localizationService.OnCultureChanged += OnCultureChanged;

            ContactSupportUrl = App.SupportUrl;
            HyperlinkSupportText = _localizationService.GetValue(App.SupportLocalizationText);

            // The load is started without awaiting, so the constructor returns before any news
            // arrives.
            _ = LoadNewsAsync();
        }

        /// <summary>
        /// Runs as an async void event handler: it refreshes the localized support text on the UI
        /// thread, then reloads the news.
        /// </summary>
        private async void OnCultureChanged(object? sender, OnCultureChangedArgs e)
        {
            await RunOnUiThreadAsync(() =>
            {
                HyperlinkSupportText = _localizationService.GetValue(App.SupportLocalizationText);
            });

            await LoadNewsAsync();
        }

        [RelayCommand]
        private async Task LoadNewsAsync()
        {
            // Each call takes a new version, which supersedes any earlier call. For example, if
            // load 1 is still waiting on GetNewsAsync when a culture change starts load 2, load 1
            // later reads version 2 and drops its results.
            int loadVersion = Interlocked.Increment(ref _loadVersion);

            await RunOnUiThreadAsync(() =>
            {
                if (loadVersion != Volatile.Read(ref _loadVersion))
                {
                    return;
                }

                // This resets the view to a loading state and clears all lists. Assigning
                // FeaturedNews runs OnFeaturedNewsChanged, which empties RecentNews and clears
                // SelectedFeaturedNews.
                IsLoading = true;
                IsSuccessfullyCompleted = false;
                IsFaulted = false;
                ErrorMessage = string.Empty;
                IsAllNewsOpen = false;

                GeneralNews = new ObservableCollection<NewsModel>();
                PatchNotes = new ObservableCollection<NewsModel>();
                AllNews = new ObservableCollection<NewsModel>();
                FeaturedNews = new ObservableCollection<NewsModel>();
            });

            try
            {
                var news = await _newsService.GetNewsAsync();
                // The list is sorted once; the filters below keep that order, so every collection
                // is newest first.
                NewsModel[] orderedNews = news
                    .OrderByDescending(static n => n.Date)
                    .ToArray();

                await RunOnUiThreadAsync(() =>
                {
                    if (loadVersion != Volatile.Read(ref _loadVersion))
                    {
                        return;
                    }

                    GeneralNews = new ObservableCollection<NewsModel>(
                        orderedNews.Where(static n => n.Type != NewsType.PatchNotes));
                    PatchNotes = new ObservableCollection<NewsModel>(
                        orderedNews.Where(static n => n.Type == NewsType.PatchNotes));
                    AllNews = new ObservableCollection<NewsModel>(orderedNews);
                    // Featured items come only from general news, so patch notes are never
                    // featured. FeaturedNews is assigned while IsSuccessfullyCompleted is still
                    // false, so the paging commands first evaluate as disabled. Setting the flag
                    // on the next line re-evaluates them.
                    FeaturedNews = new ObservableCollection<NewsModel>(GeneralNews);

                    IsSuccessfullyCompleted = true;
                });
            }
            catch (Exception ex)
            {
                await RunOnUiThreadAsync(() =>
                {
                    if (loadVersion != Volatile.Read(ref _loadVersion))
                    {
                        return;
                    }

                    IsFaulted = true;
                    // The exception message is shown as it is, without localization.
                    ErrorMessage = ex.Message;
                });
            }
            finally
            {
                // Only the newest load clears IsLoading, so a superseded load finishing late
                // cannot hide the indicator of the load that replaced it.
                await RunOnUiThreadAsync(() =>
                {
                    if (loadVersion == Volatile.Read(ref _loadVersion))
                    {
                        IsLoading = false;
                    }
                });
            }
        }

        /// <summary>
        /// With no current Application, or when already on the dispatcher thread, the action runs
        /// at once and a completed task is returned; otherwise it is queued with InvokeAsync and
        /// the caller awaits it.
        /// </summary>
        private static Task RunOnUiThreadAsync(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;

            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return dispatcher.InvokeAsync(action).Task;
        }

        private void SelectNewsPage(int index)
        {
            int pageCount = NewsPageCount;
            // C# % keeps the sign of the dividend, so pageCount is added before the second modulo.
            // With 3 pages, index -1 gives (-1 + 3) % 3 = 2 and index 3 gives 0.
            _newsPageIndex = pageCount == 0 ? 0 : (index % pageCount + pageCount) % pageCount;

            // With 7 items, page 1 takes items 3 to 5 and page 2 takes only item 6.
            RecentNews = new ObservableCollection<NewsModel>(
                FeaturedNews
                    .Skip(_newsPageIndex * NewsPageSize)
                    .Take(NewsPageSize));

            SelectedFeaturedNews = RecentNews.FirstOrDefault();
            OnPropertyChanged(nameof(FeaturedPageLabel));
        }

        /// <summary>
        /// Paging only makes sense with at least two pages.
        /// </summary>
        private bool CanChangeFeaturedNews() => IsSuccessfullyCompleted && NewsPageCount > 1;

        [RelayCommand(CanExecute = nameof(CanChangeFeaturedNews))]
        private void PreviousFeaturedNews()
        {
            NewsSlideDirection = -1;
            SelectNewsPage(_newsPageIndex - 1);
        }

        [RelayCommand(CanExecute = nameof(CanChangeFeaturedNews))]
        private void NextFeaturedNews()
        {
            NewsSlideDirection = 1;
            SelectNewsPage(_newsPageIndex + 1);
        }

        private bool CanOpenFeaturedNews()
        {
            // This only checks that the URL is not blank; OpenFeaturedNewsAsync then also requires
            // an absolute http or https address.
            return HasFeaturedNews && !string.IsNullOrWhiteSpace(SelectedFeaturedNews?.NewsUrl);
        }

        [RelayCommand(CanExecute = nameof(CanOpenFeaturedNews))]
        private async Task OpenFeaturedNewsAsync()
        {
            string? url = SelectedFeaturedNews?.NewsUrl;
            if (!IsWebUrl(url))
            {
                return;
            }

            await OpenUrlAsync(url);
        }

        private static bool IsWebUrl(string? url)
        {
            // Relative addresses and any other scheme, such as file or mailto, are rejected.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// CanExecute binds to HasNews, which is refreshed through the attributes on GeneralNews
        /// and IsSuccessfullyCompleted. The command toggles the panel open and closed.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasNews))]
        private void ViewAllNews()
        {
            IsAllNewsOpen = !IsAllNewsOpen;
        }

        [RelayCommand]
        private void CloseAllNews()
        {
            IsAllNewsOpen = false;
        }

        [RelayCommand]
        public async Task ContactSupportAsync()
        {
            await OpenUrlAsync(ContactSupportUrl);
        }

        /// <summary>
        /// Nothing here is awaited, so the method completes synchronously. Shell execution opens
        /// the URL with the system's default handler. A failure to launch is caught and shown in a
        /// message box titled with the localized "Error" text.
        /// </summary>
        private async Task OpenUrlAsync(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    _localizationService.GetValue("Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a one-button danger dialog with the support hyperlink. Dispatcher.Invoke returns
        /// the async lambda's task, which is awaited for the pressed button. It returns None when
        /// there is no Application or no dialog control, and hides the dialog after a click.
        /// </summary>
        private async Task<IDialogControl.ButtonPressed> ShowErrorDialog(string title, string error, bool canCloseByOuterArea = false)
        {
            var application = Application.Current;
            if (application is null)
            {
                return IDialogControl.ButtonPressed.None;
            }

            return await application.Dispatcher.Invoke(async () =>
            {
                var dialog = _dialogService.GetDialogControl();
                if (dialog is null)
                {
                    return IDialogControl.ButtonPressed.None;
                }

                dialog.ButtonRightName = _localizationService.GetValue("Okay");
                dialog.ButtonLeftVisibility = Visibility.Collapsed;
                dialog.Message = error;
                dialog.Title = title;
                dialog.ButtonRightAppearance = ControlAppearance.Danger;
                dialog.Content = null;
                dialog.IsHyperlinkShown = true;
                dialog.HyperlinkUrl = App.SupportUrl;
                dialog.HyperlinkText = _localizationService.GetValue(App.SupportLocalizationText);
                dialog.DialogHeight = 550;
                dialog.DialogWidth = 500;
                dialog.CanCloseByOuterArea = canCloseByOuterArea;

                var buttonPressed = await dialog.ShowAndWaitAsync(hideAfterClick: true);
                dialog.Hide();
                return buttonPressed;
            });
        }
    }
}
