/*
 * An observable, JSON-serializable account entry for a login list. Its properties are
 * source-generated and raise change notifications, and setting the server configuration or login
 * group also notifies the derived server properties. The effective login group is the stored group
 * if there is one, otherwise the configuration's group name, and the badge key and display name
 * are resolved from it. Clone deep-copies the characters and icon, and IDataErrorInfo validates
 * the account name for data binding.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Text.Json.Serialization;
using EvdeVia.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvdeVia.Model
{
    [INotifyPropertyChanged]
    public partial class EasyLoginModel : ICloneable, IDataErrorInfo
    {
        [ObservableProperty]
        [property: JsonPropertyName("accountname")]
        public string _accountName;

        [ObservableProperty]
        [property: JsonPropertyName("description")]
        public string _description;

        [ObservableProperty]
        [property: JsonPropertyName("password")]
        public string _password;

        [ObservableProperty]
        [property: JsonPropertyName("characters")]
        public EasyLoginCharacter _characters = new EasyLoginCharacter();

        [ObservableProperty]
        [property: JsonPropertyName("select_index")]
        public int _selectIndex;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveLoginGroup), nameof(ServerBadgeKey), nameof(ServerDisplayName), nameof(IsPrimaryLoginGroup))]
        [property: JsonPropertyName("server_configuration")]
        public eServerConfiguration _serverConfiguration;

        /// <summary>
        /// Omitted from the JSON when null, in which case EffectiveLoginGroup falls back to the
        /// server configuration's group name.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveLoginGroup), nameof(ServerBadgeKey), nameof(ServerDisplayName), nameof(IsPrimaryLoginGroup))]
        [property: JsonPropertyName("login_group")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string _loginGroup;

        [ObservableProperty]
        [property: JsonPropertyName("icon_model")]
        public EasyLoginIconModel _icon;

        [JsonIgnore]
        public string CharactersString
        {
            get
            {
                // Returns an empty string rather than null, so bound text never receives null.
                if (Characters == null)
                    return string.Empty;

                return Characters.ToString();
            }
        }

        [JsonIgnore]
        public string EffectiveLoginGroup => LoginGroup ?? ServerConfiguration.GetLoginGroupName();

        [JsonIgnore]
        public string ServerBadgeKey
        {
            get
            {
                // Compares the effective group case-insensitively with every enum member's group
                // name and returns the first match's display key; with no match the result is
                // null, so ServerDisplayName shows the raw group string instead.
                foreach (eServerConfiguration configuration in Enum.GetValues<eServerConfiguration>())
                {
                    if (string.Equals(EffectiveLoginGroup, configuration.GetLoginGroupName(),
                            StringComparison.OrdinalIgnoreCase))
                        return configuration.GetDisplayKey();
                }

                return null;
            }
        }

        [JsonIgnore]
        public string ServerDisplayName => ServerBadgeKey ?? EffectiveLoginGroup;

        [JsonIgnore]
        public bool IsPrimaryLoginGroup =>
            string.Equals(EffectiveLoginGroup, eServerConfiguration.Main.GetLoginGroupName(), StringComparison.OrdinalIgnoreCase);

        public object Clone()
        {
            // MemberwiseClone leaves Characters and Icon shared with the original, so both are
            // replaced with their own clones below.
            EasyLoginModel easyLoginModel = (EasyLoginModel)MemberwiseClone();
            easyLoginModel.Characters = Characters == null ? null : (EasyLoginCharacter)Characters.Clone();
            // A null icon becomes a new EasyLoginIconModel in the copy rather than staying null.
            easyLoginModel.Icon = Icon == null
                ? new EasyLoginIconModel()
                : (EasyLoginIconModel)Icon.Clone();

            return easyLoginModel;
        }

        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // Only AccountName is checked; every other column returns null, meaning valid. The
                // length must be 6 to 32 inclusive, so a 5-character name fails and a 6-character
                // name passes, and both failure branches return the same message.
                if (columnName == "AccountName")
                {
                    if (string.IsNullOrEmpty(AccountName))
                        return "AccountName is Required";
                    else if (AccountName.Length < 6 || AccountName.Length > 32)
                        return "AccountName is Required";
                }

                return null;
            }
        }
    }
}
