/*
 * Manages the launcher's saved accounts for quick login. Accounts are loaded from EasyLoginStorage
 * when the host calls StartAsync and held in an ObservableCollection, which is shown through a
 * filtered CollectionView; the collection-change handler writes the whole list back to storage,
 * and edits and character checks save it explicitly. The add, edit, delete, check and start
 * commands share one dialog control from IDialogService, and starting an account sets the server
 * configuration and launches the game, optionally through an anti-cheat bootstrapper. A server
 * filter is stored in settings as "All" or "group:<name>"; it is combined with the search string
 * in Filter, and RefreshServerOptions rebuilds its choices.
 */
#nullable disable
using EvdeVia.Extensions;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Services;
using EvdeVia.Services.Interfaces;
using EvdeVia.UI.Controls.Interfaces;
using EvdeVia.UI.Services;
using EvdeVia.View.Controls.DialogContent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Wpf.Ui.Common;
using Wpf.Ui.Mvvm.Contracts;

namespace EvdeVia.ViewModel;

[INotifyPropertyChanged]
public partial class EasyLoginViewModel : IHostedService
{
    /// <summary>
    /// Sentinel meaning no server filter; ReadFilterGroup compares it case-insensitively, so "all"
    /// also clears the filter.
    /// </summary>
    private const string AllServerFilter = "All";
    /// <summary>
    /// Group filters are stored as this prefix plus a group name, e.g. "group:Alpha".
    /// </summary>
    private const string ServerFilterPrefix = "group:";
    /// <summary>
    /// Built during field initialization, so GameProfile.Current must already be set when the view
    /// model is constructed.
    /// </summary>
    private readonly EasyLoginStorage _storage = new(GameProfile.Current.EasyLoginFilePath, GameProfile.Current.LegacyEasyLoginFilePath);
    private static readonly string EasyLoginIconPath = GameProfile.Current.EasyLoginIconsDirectory;

    /// <summary>
    /// Filled only in the constructor, and only with 64x64 images found in the icon directory.
    /// </summary>
    [ObservableProperty] public ObservableCollection<EasyLoginIcon> _easyLoginIcons;

    private readonly IDialogService _dialogService;
    private readonly ISnackbarService _snackbarService;
    private readonly INewsService _newsService;
    /// <summary>
    /// StartAsync replaces this with the loaded list; the constructor's empty list only gives the
    /// view a source until then, and only the replacement gets the CollectionChanged handler.
    /// </summary>
    private ObservableCollection<EasyLoginModel> _easyLoginList;
    [ObservableProperty] private CollectionView _accountsListView;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartAccountCommand),nameof(EditAccountCommand),nameof(DeleteAccountCommand))]

    private EasyLoginModel _selectedEasyLoginModel;
    [ObservableProperty] private string _searchString;

    [ObservableProperty]
    private IReadOnlyList<EasyLoginServerFilterOption> _serverFilterOptions = Array.Empty<EasyLoginServerFilterOption>();

    /// <summary>
    /// Set while RefreshServerOptions swaps the option list, so that a binding writing
    /// SelectedServerFilterValue back at that moment cannot overwrite the persisted filter.
    /// </summary>
    private bool _refreshingServerFilters;

    public bool SupportsLegacyFeatures => GameProfile.Current.SupportsLegacyFeatures;
    public bool SupportsEasyLogin => GameProfile.Current.SupportsEasyLogin;

    /// <summary>
    /// Null before the host exists or when settings are missing; every caller treats null as no
    /// server filter with default search rules.
    /// </summary>
    private static EasyLoginSettings ServerFilterSettings =>
        App.AppHost != null ? App.GetService<SettingsViewModel>()?.AppSettings?.EasyLoginSettings : null;
    public EasyLoginSettings EasyLoginSettings => ServerFilterSettings;

    public string SelectedServerFilterValue
    {
        get
        {
            // Example: a stored value of "group:alpha" gives "alpha", then "group:alpha" is
            // compared with the option values.
            var selectedGroup = ReadFilterGroup(ServerFilterSettings?.ServerFilter);
            if (selectedGroup is null)
            {
                return AllServerFilter;
            }

            var selectedValue = ServerFilterPrefix + selectedGroup;
            // Returns the option's own string so the selector matches it exactly; when no option
            // matches, the built value is still returned rather than "All".
            return ServerFilterOptions.FirstOrDefault(option =>
                string.Equals(option.Value, selectedValue, StringComparison.OrdinalIgnoreCase))?.Value
                ?? selectedValue;
        }
        set
        {
            // Writes during a refresh are ignored.
            if (_refreshingServerFilters)
            {
                return;
            }

            var settings = ServerFilterSettings;
            // Only values present in the current options are stored (ordinal, case-sensitive here,
            // unlike the getter), and equal values are not written again.
            if (settings is not null
                && ServerFilterOptions.Any(option => option.Value == value)
                && settings.ServerFilter != value)
            {
                settings.ServerFilter = value;
            }
        }
    }

    /// <summary>
    /// Builds "All" first, then the configured login groups, then groups that appear only on
    /// accounts, then the persisted group if it is still unknown, labelled with its raw name so the
    /// current selection stays valid. Names are deduplicated case-insensitively and the first label
    /// seen wins.
    /// </summary>
    public void RefreshServerOptions()
    {
        if (!SupportsEasyLogin)
        {
            return;
        }

        var options = new List<EasyLoginServerFilterOption>
        {
            new(AllServerFilter, _LocalizationService.GetValue("All servers"))
        };
        var seenGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var availableGroup in ServerConfiguration.GetAvailableLoginGroups())
        {
            if (seenGroups.Add(availableGroup.Name))
            {
                options.Add(new EasyLoginServerFilterOption(
                    ServerFilterPrefix + availableGroup.Name,
                    availableGroup.DisplayName));
            }
        }

        // Uses each account's effective group; the account's server display name becomes the
        // label.
        foreach (var account in _easyLoginList)
        {
            if (seenGroups.Add(account.EffectiveLoginGroup))
            {
                options.Add(new EasyLoginServerFilterOption(
                    ServerFilterPrefix + account.EffectiveLoginGroup,
                    account.ServerDisplayName));
            }
        }

        var persistedGroup = ReadFilterGroup(ServerFilterSettings?.ServerFilter);
        if (persistedGroup is not null && seenGroups.Add(persistedGroup))
        {
            options.Add(new EasyLoginServerFilterOption(
                ServerFilterPrefix + persistedGroup,
                persistedGroup));
        }

        _refreshingServerFilters = true;
        try
        {
            // The list is reassigned only when SequenceEqual finds a difference, which avoids
            // rebinding the selector for an unchanged list.
            if (!ServerFilterOptions.SequenceEqual(options))
            {
                ServerFilterOptions = options;
            }

            // Raised every time so the selector re-reads its value against the possibly new
            // options.
            OnPropertyChanged(nameof(SelectedServerFilterValue));
        }
        finally
        {
            _refreshingServerFilters = false;
        }
    }

    /// <summary>
    /// Turns a stored filter value into a group name, or null for no filter. Null, empty and "All"
    /// give null; "group:X" gives X; a bare "group:" falls through; an enum name of
    /// eServerConfiguration, matched case-insensitively, maps to that configuration's login group;
    /// anything else gives null, so unknown values filter nothing.
    /// </summary>
    private static string ReadFilterGroup(string value)
    {
        if (string.IsNullOrEmpty(value) || string.Equals(value, AllServerFilter, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (value.StartsWith(ServerFilterPrefix, StringComparison.Ordinal) && value.Length > ServerFilterPrefix.Length)
        {
            return value[ServerFilterPrefix.Length..];
        }

        foreach (var configuration in Enum.GetValues<eServerConfiguration>())
        {
            if (string.Equals(value, configuration.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return ServerConfiguration.GetLoginGroupName(configuration);
            }
        }

        return null;
    }

    public LocalizationService _LocalizationService { get; }

    public EasyLoginViewModel(IDialogService dialogService, LocalizationService localizationService, ISnackbarService snackbarService, INewsService newsService)
    {
        _dialogService = dialogService;
        _LocalizationService = localizationService;
        _snackbarService = snackbarService;
        _newsService = newsService;
        EasyLoginIcons = new ObservableCollection<EasyLoginIcon>();
        _easyLoginList = new ObservableCollection<EasyLoginModel>();
        // The view exists before StartAsync so bindings have a source; it has no Filter until
        // StartAsync replaces it.
        AccountsListView = (CollectionView)CollectionViewSource.GetDefaultView(_easyLoginList);

        // Without easy login support, no icons are read and no settings messages are registered.
        if (!SupportsEasyLogin)
            return;

        Directory.CreateDirectory(EasyLoginIconPath);
        var iconFiles = new DirectoryInfo(EasyLoginIconPath)
            .GetFilesByExtensions(new[] { ".jpg", ".gif", ".bmp", ".ico", ".png", ".tiff" })
            .ToList();

        // The icon id is the file's position in the full list, so skipped images of other sizes
        // leave gaps between ids.
        for (var i = 0; i < iconFiles.Count; i++)
        {
            using var bitmap = new Bitmap(iconFiles[i].FullName);
            if (bitmap.Width != 64 || bitmap.Height != 64)
                continue;

            EasyLoginIcons.Add(new EasyLoginIcon(i, iconFiles[i].Name));
        }

        // On any easy login setting change the view is refreshed so Filter reads the new search or
        // server settings; a ServerFilter change also re-syncs the selector.
        WeakReferenceMessenger.Default.Register<EasyLoginSettingChangedMessage>(this, (r, m) =>
        {
            if (m.Value.propertyName == "ServerFilter")
            {
                OnPropertyChanged(nameof(SelectedServerFilterValue));
            }

            AccountsListView.Refresh();
        });
    }

    /// <summary>
    /// Re-runs Filter over every account for the new search text.
    /// </summary>
    partial void OnSearchStringChanged(string value)
    {
        AccountsListView.Refresh();
    }

    private bool IsEasyLoginModelSelected()
    {
        return _selectedEasyLoginModel != null;
    }

    /// <summary>
    /// Checking needs legacy features and an account in the primary login group; a null model
    /// cannot be checked.
    /// </summary>
    private bool CanCheckAccount(EasyLoginModel model)
    {
        return SupportsLegacyFeatures && model?.IsPrimaryLoginGroup is true;
    }

    [RelayCommand(CanExecute = nameof(CanCheckAccount))]
    public async Task CheckAccount(EasyLoginModel model)
    {
        // The command can also be invoked directly, so the condition is checked again here.
        if (!CanCheckAccount(model))
            return;

        var result = await _newsService.GetCharactersAsync(model.AccountName, model.Password);
        // A null or empty result shows a warning and leaves the account unchanged.
        if (result is null || result.Count < 1)
        {
            _snackbarService.Hide();
            _snackbarService.Show(_LocalizationService.GetValue("Error!"), _LocalizationService.GetValue("Failed to retrieve characters for that account"),
                SymbolRegular.Warning20);
            return;
        }

        // Each entry is read as [name, position]; position "0" is Middle, "1" Left, "2" Right, and
        // other positions are ignored. Example: ["Hero", "1"] sets Left to "Hero".
        foreach (var character in result)
        {
            var name = character[0];
            var pos = character[1];

            if (pos == "0") model.Characters.Middle = name;
            else if (pos == "1") model.Characters.Left = name;
            else if (pos == "2") model.Characters.Right = name;
        }

        // Changing character names does not raise CollectionChanged, so the view is refreshed and
        // the list saved explicitly.
        AccountsListView.Refresh();
        try
        {
            await SaveEasyLoginStream();
        }
        catch (Exception e)
        {
            await ShowErrorDialog("Error", e.Message);
        }
    }

    /// <summary>
    /// Configures the shared dialog for a new account; only the Add button keeps the model, and
    /// adding it triggers the collection handler, which refreshes server options and saves.
    /// </summary>
    [RelayCommand(CanExecute = nameof(SupportsEasyLogin))]
    private async Task AddAccount()
    {
        if (!SupportsEasyLogin)
            return;

        var control = _dialogService.GetDialogControl();
        if (control != null)
        {
            control.ButtonRightName = _LocalizationService.GetValue("Add");
            control.ButtonLeftName = _LocalizationService.GetValue("Cancel");
            control.Footer = null;
            control.Message = null;
            control.Title = _LocalizationService.GetValue("New Account");
            control.ButtonLeftVisibility = Visibility.Visible;
            control.ButtonRightVisibility = Visibility.Visible;
            control.ButtonLeftAppearance = ControlAppearance.Secondary;
            control.ButtonRightAppearance = ControlAppearance.Success;
            control.IsHyperlinkShown = false;
            control.DialogHeight = 740;
            control.DialogWidth = 760;
            control.CanCloseByOuterArea = true;

            var newContent = new EditAndAddEasyLoginModalContentControl();

            var newModel = new EasyLoginModel();
            var availableGroups = ServerConfiguration.GetAvailableLoginGroups();
            var selectedGroup = App.GetService<ApplicationViewModel>()?.SelectedLoginGroup;
            var defaultGroup = newModel.EffectiveLoginGroup;
            // Initial group: the application's selected login group, else the model's default
            // group, else the first available group, all matched case-insensitively.
            var initialGroup = availableGroups.FirstOrDefault(group =>
                   string.Equals(group.Name, selectedGroup, StringComparison.OrdinalIgnoreCase))
                ?? availableGroups.FirstOrDefault(group =>
                    string.Equals(group.Name, defaultGroup, StringComparison.OrdinalIgnoreCase))
                ?? availableGroups.FirstOrDefault();
            // The model is changed only when the chosen group differs from its default; the
            // configuration is the enum value whose group name matches, or the enum default when
            // none does.
            if (initialGroup is not null
                && !string.Equals(initialGroup.Name, defaultGroup, StringComparison.OrdinalIgnoreCase))
            {
                newModel.LoginGroup = initialGroup.Name;
                newModel.ServerConfiguration = Enum.GetValues<eServerConfiguration>().FirstOrDefault(configuration =>
                    string.Equals(ServerConfiguration.GetLoginGroupName(configuration), initialGroup.Name, StringComparison.OrdinalIgnoreCase));
            }
            var firstIcon = EasyLoginIcons.FirstOrDefault();
            // New accounts get a black background and the first loaded icon, or a null icon name
            // when no icons were found.
            newModel.Icon = new EasyLoginIconModel
            {
                BackgroundColor = "#FF000000",
                IconName = firstIcon?.IconName
            };

            newContent.DataContext = newModel;
            control.Content = newContent;

            var result = await control.ShowAndWaitAsync(true);
            if (result == IDialogControl.ButtonPressed.Right)
                _easyLoginList.Add(newModel);

            // Hidden whichever button closed the dialog.
            control.Hide();
        }
    }

    /// <summary>
    /// Maps SelectIndex 0, 1 and 2 to the Middle, Left and Right character names and falls back to
    /// the localized slot name when the name is blank; any other index gives an empty string.
    /// SelectIndex is read directly, so model must not be null.
    /// </summary>
    public string GetCharacterBySelectIndex(EasyLoginModel model)
    {
        return model.SelectIndex switch
        {
            0 when !string.IsNullOrWhiteSpace(model?.Characters?.Middle) => model.Characters.Middle,
            0 => _LocalizationService.GetValue("Middle"),
            1 when !string.IsNullOrWhiteSpace(model?.Characters?.Left) => model.Characters.Left,
            1 => _LocalizationService.GetValue("Left"),
            2 when !string.IsNullOrWhiteSpace(model?.Characters?.Right) => model.Characters.Right,
            2 => _LocalizationService.GetValue("Right"),
            _ => string.Empty
        } ?? string.Empty;
    }

    [RelayCommand(CanExecute = nameof(SupportsEasyLogin))]
    private async Task StartAccount(EasyLoginModel model)
    {
        if (!SupportsEasyLogin)
            return;

        if (model == null)
            return;

        // Profiles with chunk updates hand the whole start to ApplicationViewModel and skip the
        // patch, server and process steps below.
        if (GameProfile.Current.UsesChunkUpdates)
        {
            if (App.GetService<ApplicationViewModel>() is not { } chunkApplication)
            {
                await ShowErrorDialog(_LocalizationService.GetValue("Error!"), "The launcher is not ready to start the game.");
                return;
            }

            await chunkApplication.StartChunkEasyLoginAsync(model);
            return;
        }

        var appViewModel = App.GetService<ApplicationViewModel>();
        // A missing ApplicationViewModel counts as not patched.
        if (appViewModel?.IsPatched() != true)
        {
            await ShowErrorDialog(
                _LocalizationService.GetValue("Error!"),
                _LocalizationService.GetValue("Complete the patch check or installation before starting an account."));
            return;
        }

        // A non-empty return value is an error message, and the start stops there.
        var configurationError = ServerConfiguration.SetServerConfiguration(model.EffectiveLoginGroup);
        if (!string.IsNullOrEmpty(configurationError))
        {
            await ShowErrorDialog(_LocalizationService.GetValue("Error!"), configurationError);
            return;
        }

        _snackbarService.Hide();

        _snackbarService.Show(_LocalizationService.GetValue("Starting Account"),
            _LocalizationService.GetValue("Starting {0} ({1})", model.AccountName, GetCharacterBySelectIndex(model)),
            SymbolRegular.Rocket24);
        try
        {
            // Detect receives File.Exists to test paths; a null result means the game executable
            // is started directly.
            var easyAntiCheat = EasyAntiCheatPolicy.Detect(
                GameProfile.Current.GameDirectory,
                GameProfile.Current.IsSeasonal,
                File.Exists);
            var info = new ProcessStartInfo(
                easyAntiCheat?.BootstrapperPath
                    ?? Path.Combine(GameProfile.Current.GameDirectory, GameProfile.Current.GameExecutable))
            {
                WorkingDirectory = GameProfile.Current.GameDirectory
            };
            // The launch arguments go in as a single ArgumentList entry, which ProcessStartInfo
            // quotes on its own.
            info.ArgumentList.Add(EasyLoginLaunchArguments.Create(model));

            // The anti-cheat service is ensured before the process starts.
            if (easyAntiCheat is not null)
            {
                await appViewModel.EnsureEasyAntiCheatServiceAsync(
                    GameProfile.Current,
                    easyAntiCheat);
            }

            Process.Start(info);

            // The window is minimized only when the setting is on and a MainWindow is registered.
            if (!App.GetService<SettingsViewModel>().AppSettings.EasyLoginSettings.MinimizeAfterGameStart)
                return;

            var mainWindow = App.GetService<MainWindow>();
            if (mainWindow == null)
                return;

            mainWindow.WindowState = WindowState.Minimized;
        }
        catch (Exception e)
        {
            await ShowErrorDialog(_LocalizationService.GetValue("Error!"), e.Message);
        }
    }

    /// <summary>
    /// Edits a clone so Cancel leaves the listed account untouched; Save copies the values back
    /// into the same instance.
    /// </summary>
    [RelayCommand(CanExecute = nameof(SupportsEasyLogin))]
    private async Task EditAccount(EasyLoginModel model)
    {
        if (!SupportsEasyLogin || model == null)
            return;

        var control = _dialogService.GetDialogControl();

        if (control == null)
            return;

        control.ButtonRightName = _LocalizationService.GetValue("Save");
        control.ButtonLeftName = _LocalizationService.GetValue("Cancel");
        control.ButtonLeftVisibility = Visibility.Visible;
        control.ButtonRightVisibility = Visibility.Visible;
        control.ButtonLeftAppearance = ControlAppearance.Secondary;
        control.ButtonRightAppearance = ControlAppearance.Success;
        control.IsHyperlinkShown = false;
        control.Footer = null;
        control.Message = null;
        control.Title = _LocalizationService.GetValue("Edit Account");
        control.DialogHeight = 740;
        control.DialogWidth = 760;
        control.CanCloseByOuterArea = true;

        var newContent = new EditAndAddEasyLoginModalContentControl();
        var modelCopy = model.Clone() as EasyLoginModel;
        newContent.DataContext = modelCopy;

        control.Content = newContent;

        var result = await control.ShowAndWaitAsync(true);
        if (result == IDialogControl.ButtonPressed.Right)
        {
            // The list item stays the same object, so no CollectionChanged fires; server options,
            // the view and storage are updated by hand.
            UpdateEasyLoginModel(model, modelCopy);
            RefreshServerOptions();
            AccountsListView.Refresh();

            try
            {
                await SaveEasyLoginStream();
            }
            catch (Exception e)
            {
                await ShowErrorDialog("Error", e.Message);
            }
        }

        control.Hide();
    }

    /// <summary>
    /// Copies each edited field onto the listed instance. Icon is assigned by reference, while
    /// character names are copied into the old object's own EasyLoginCharacter, which is created if
    /// missing; a null Characters on the edit clears it.
    /// </summary>
    private static void UpdateEasyLoginModel(EasyLoginModel oldModel, EasyLoginModel newModel)
    {
        oldModel.AccountName = newModel.AccountName;
        oldModel.Password = newModel.Password;
        oldModel.Description = newModel.Description;
        oldModel.SelectIndex = newModel.SelectIndex;
        oldModel.ServerConfiguration = newModel.ServerConfiguration;
        oldModel.LoginGroup = newModel.LoginGroup;
        oldModel.Icon = newModel.Icon;
        if (newModel.Characters is not null)
        {
            oldModel.Characters ??= new EasyLoginCharacter();
            oldModel.Characters.Left = newModel.Characters.Left;
            oldModel.Characters.Middle = newModel.Characters.Middle;
            oldModel.Characters.Right = newModel.Characters.Right;
        }
        else
        {
            oldModel.Characters = null;
        }
    }

    /// <summary>
    /// Asks for confirmation; removing the account fires the collection handler, which refreshes
    /// server options and saves.
    /// </summary>
    [RelayCommand(CanExecute = nameof(SupportsEasyLogin))]
    private async Task DeleteAccount(EasyLoginModel model)
    {
        if (!SupportsEasyLogin || model == null)
            return;

        var control = _dialogService.GetDialogControl();
        if (control != null)
        {
            control.ButtonRightName = _LocalizationService.GetValue("Delete");
            control.ButtonLeftName = _LocalizationService.GetValue("Cancel");
            control.Message = _LocalizationService.GetValue("Are you sure you want to delete that account?");
            control.Title = _LocalizationService.GetValue("Delete");
            control.ButtonLeftVisibility = Visibility.Visible;
            control.ButtonRightVisibility = Visibility.Visible;
            control.ButtonLeftAppearance = ControlAppearance.Secondary;
            control.ButtonRightAppearance = ControlAppearance.Danger;
            control.IsHyperlinkShown = false;
            control.Content = null;
            control.DialogHeight = 200;
            control.DialogWidth = 420;
            control.CanCloseByOuterArea = true;


            var result = await control.ShowAndWaitAsync(true);
            if (result == IDialogControl.ButtonPressed.Right)
                _easyLoginList.Remove(model);

            control.Hide();
        }
    }

    /// <summary>
    /// The server group is checked first, then the search. Without settings, only account names are
    /// searched, because SearchAccounts treats null as on while the other two need true. Objects
    /// that are not EasyLoginModel pass the group test but match only an empty search.
    /// </summary>
    private bool Filter(object o)
    {
        var account = o as EasyLoginModel;

        var settings = ServerFilterSettings; // without settings: the defaults, account names only
        var serverFilter = ReadFilterGroup(settings?.ServerFilter);
        if (serverFilter is not null && account is not null
            && !string.Equals(account.EffectiveLoginGroup, serverFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrEmpty(SearchString))
            return true;

        // Example: "Ab" becomes "ab" and matches an account named "myABC"; character names are
        // passed to EasyLoginCharacter.Contains without lowering.
        var lowerCaseSearch = SearchString.ToLower();

        if ((settings?.SearchAccounts != false && account?.AccountName != null && account.AccountName.ToLower().Contains(lowerCaseSearch)) ||
            (settings?.SearchDescription == true && account?.Description != null && account.Description.ToLower().Contains(lowerCaseSearch)) ||
            (settings?.SearchCharacters == true && account?.Characters != null && account.Characters.Contains(lowerCaseSearch)))
            return true;

        return false;
    }

    /// <summary>
    /// Imported accounts are appended; an empty import changes nothing.
    /// </summary>
    public async Task ImportEasyLoginDataAsync(string path)
    {
        if (!SupportsEasyLogin)
            return;

        try
        {
            var importedModels = await LoadEasyLoginStream(CancellationToken.None, path);
            if (!importedModels.Any())
                return;

            // The combined list is saved before the collection changes, so a failed save leaves
            // the list as it was and shows the error.
            await _storage.SaveAsync(_easyLoginList.Concat(importedModels).ToList());

            // The handler is detached so the Adds below do not save once per account; finally
            // reattaches it even if an Add throws.
            _easyLoginList.CollectionChanged -= _easyLoginList_CollectionChanged;
            try
            {
                foreach (var model in importedModels)
                {
                    _easyLoginList.Add(model);
                }
            }
            finally
            {
                _easyLoginList.CollectionChanged += _easyLoginList_CollectionChanged;
            }
            // Server options are refreshed once, since the detached handler did not do it.
            RefreshServerOptions();
        }
        catch (Exception e)
        {
            await ShowErrorDialog("Error", e.Message);
        }
    }

    /// <summary>
    /// Writes the current list to the given path; SaveEasyLoginStream does the support check.
    /// </summary>
    public async Task ExportEasyLoginDataAsync(string path)
    {
        try
        {
            await SaveEasyLoginStream(path);
        }
        catch (Exception e)
        {
            await ShowErrorDialog("Error", e.Message);
        }
    }

    /// <summary>
    /// A null path reads the normal storage; any other path is imported from that file. Without
    /// support an empty list is returned.
    /// </summary>
    public async Task<List<EasyLoginModel>> LoadEasyLoginStream(CancellationToken cancellationToken, string path = null)
    {
        if (!SupportsEasyLogin)
            return new List<EasyLoginModel>();

        return path == null
            ? await _storage.LoadAsync(cancellationToken)
            : await _storage.ImportAsync(path, cancellationToken);
    }

    /// <summary>
    /// Passes the path on to the storage; the handler, edits and checks call this without a path.
    /// </summary>
    public async Task SaveEasyLoginStream(string path = null)
    {
        if (!SupportsEasyLogin)
            return;

        await _storage.SaveAsync(_easyLoginList.ToList(), path);
    }

    /// <summary>
    /// Runs at host start. An InvalidDataException shows a warning and keeps the empty list; other
    /// exceptions propagate.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!SupportsEasyLogin)
            return;

        try
        {
            _easyLoginList = new ObservableCollection<EasyLoginModel>(await LoadEasyLoginStream(cancellationToken));
        }
        catch (InvalidDataException invalidDataException)
        {
            MessageBox.Show(invalidDataException.Message, "Easy Login", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The handler is attached and a new filtered view is built over the loaded list, replacing
        // the constructor's unfiltered view.
        _easyLoginList.CollectionChanged += _easyLoginList_CollectionChanged;
        AccountsListView = CollectionViewSource.GetDefaultView(_easyLoginList) as CollectionView;
        AccountsListView.Filter = Filter;
        RefreshServerOptions();
    }

    /// <summary>
    /// async void because it is an event handler, so every failure is caught and shown. A Move
    /// changes no groups and skips the option refresh, but every change is saved.
    /// </summary>
    private async void _easyLoginList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Move)
        {
            RefreshServerOptions();
        }

        try
        {
            await SaveEasyLoginStream();
        }
        catch (Exception error)
        {
            await ShowErrorDialog("Error", error.Message);
        }
    }

    /// <summary>
    /// Returns Undefined when there is no application or no dialog control.
    /// </summary>
    private async Task<IDialogControl.ButtonPressed> ShowErrorDialog(string title, string error, bool canCloseByOuterArea = false)
    {
        if (Application.Current is not { } application)
            return IDialogControl.ButtonPressed.Undefined;

        // The dialog is built and shown on the UI thread; Invoke returns the lambda's task, which
        // is awaited for the pressed button.
        return await application.Dispatcher.Invoke(async () =>
        {
            var control = _dialogService.GetDialogControl();
            if (control is null) return IDialogControl.ButtonPressed.Undefined;

            control.ButtonRightName = _LocalizationService.GetValue("Okay");
            control.ButtonLeftVisibility = Visibility.Collapsed;
            control.Message = error;
            control.Title = title;
            control.ButtonRightAppearance = ControlAppearance.Danger;
            control.Content = null;
            control.DialogHeight = 550;
            control.DialogWidth = 500;
            control.IsHyperlinkShown = true;
            // Error dialogs show the support hyperlink and cannot be closed by clicking outside
            // unless the caller allows it.
            control.HyperlinkUrl = App.SupportUrl;
            control.HyperlinkText = _LocalizationService.GetValue(App.SupportLocalizationText);
            control.CanCloseByOuterArea = canCloseByOuterArea;
            var result = await control.ShowAndWaitAsync(true);
            control.Hide();
            return result;
        });
    }

    /// <summary>
    /// Nothing is done on stop; changes are saved as they happen.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
