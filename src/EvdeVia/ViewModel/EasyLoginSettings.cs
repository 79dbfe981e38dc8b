/*
 * Holds the quick-login page's options as observable properties generated by the MVVM toolkit, so
 * bindings get change notifications. The three search toggles and the server filter also broadcast
 * each change on the default weak-reference messenger as a named setting message, so listeners can
 * react without holding a reference to this object. MinimizeAfterGameStart and CompactView only
 * raise property notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace EvdeVia.ViewModel
{
    /// <summary>
    /// Global settings for the quick-login page.
    /// </summary>
    [INotifyPropertyChanged]
    public partial class EasyLoginSettings
    {
        // Default: true.
        [ObservableProperty]
        private bool _MinimizeAfterGameStart;

        public EasyLoginSettings()
        {
            // Assigning through the generated properties runs their setters, which skip equal
            // values: SearchAccounts = true and ServerFilter = "All" send messages during
            // construction, while the false assignments match the fields' defaults and send none.
            MinimizeAfterGameStart = true;
            SearchAccounts = true;
            SearchCharacters = false;
            SearchDescription = false;
            CompactView = false;
            ServerFilter = "All";
        }

        /// <summary>Search in account data.</summary>
        [ObservableProperty]
        private bool _searchAccounts;

        /// <summary>
        /// The toolkit calls this only after the stored value has actually changed, passing the new
        /// value.
        /// </summary>
        partial void OnSearchAccountsChanged(bool value)
        {
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(
                new EasyLoginSettingChangedMessage(
                    new EasyLoginSettingChanged("SearchAccounts", value)));
        }

        /// <summary>Search in character data.</summary>
        [ObservableProperty]
        private bool _searchCharacters;

        partial void OnSearchCharactersChanged(bool value)
        {
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(
                new EasyLoginSettingChangedMessage(
                    new EasyLoginSettingChanged("SearchCharacters", value)));
        }

        /// <summary>Search in descriptions.</summary>
        [ObservableProperty]
        private bool _searchDescription;

        partial void OnSearchDescriptionChanged(bool value)
        {
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(
                new EasyLoginSettingChangedMessage(
                    new EasyLoginSettingChanged("SearchDescription", value)));
        }

        /// <summary>Compact list mode.</summary>
        [ObservableProperty]
        private bool _compactView;

        /// <summary>
        /// Server name filter. "All" is the default.
        /// </summary>
        [ObservableProperty]
        private string _serverFilter;

        /// <summary>
        /// The message names the filter but does not carry its new text, so listeners must read
        /// ServerFilter from this object.
        /// </summary>
        partial void OnServerFilterChanged(string value)
        {
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(
                new EasyLoginSettingChangedMessage(
                    new EasyLoginSettingChanged("ServerFilter", true)));
        }
    }
}
