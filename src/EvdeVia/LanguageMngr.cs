/*
 * Keeps the selected game languages as a static flag set, persists it as an integer in
 * LanguageInfo.txt under the legacy launcher directory, and maps it to a short culture code, a
 * patch-file suffix and an ini folder. GetLanguageInfo loads or creates the file and must run
 * before the flags mean anything; App calls it only when legacy features are supported. Each
 * change keeps the prior value in PrevLanguageFlags.
 */
using EvdeVia.Services;
using System.IO;
using System.Windows;

namespace EvdeVia
{
    public static class LanguageMngr
    {
        public static LanguageKindFlags LanguageFlags;
        public static LanguageKindFlags PrevLanguageFlags;

        /// <summary>
        /// Only the file's existence in the game folder counts; its content is not read.
        /// </summary>
        public static bool IsTestServer()
        {
            var path = Path.Combine(EvdeVia.Helpers.GameProfile.Current.GameInstallDirectory, "IsTestServer.txt");
            
            return File.Exists(path);
        }

        public static string FilePath => Path.Combine(EvdeVia.Helpers.GameProfile.Current.LegacyLauncherDirectory, "LanguageInfo.txt");

        public static string DefaultLanguagePatchVersion => Path.Combine(EvdeVia.Helpers.GameProfile.Current.LegacyLauncherDirectory, "LanguageDefaultVersion.txt");

        public static string LanguagePatchDirectory => Path.Combine(EvdeVia.Helpers.GameProfile.Current.LegacyLauncherDirectory, "LanguagePatch");

        public static string GetLanguageShortFromFlags(LanguageKindFlags flags)
        {
            // The first matching flag in this order wins, so German plus French gives de, and a
            // set with none of these flags gives en.
            if ((flags & LanguageKindFlags.English) == LanguageKindFlags.English)
                return "en";
            else if ((flags & LanguageKindFlags.German) == LanguageKindFlags.German)
                return "de";
            else if ((flags & LanguageKindFlags.French) == LanguageKindFlags.French)
                return "fr";
            else if ((flags & LanguageKindFlags.Spanish) == LanguageKindFlags.Spanish)
                return "es";
            else if ((flags & LanguageKindFlags.Chinese) == LanguageKindFlags.Chinese)
                return "zh";
            else if ((flags & LanguageKindFlags.Korean) == LanguageKindFlags.Korean)
                return "ko";
            else if ((flags & LanguageKindFlags.Japanese) == LanguageKindFlags.Japanese)
                return "ja";
            
            return "en";
        }

        public static string GetPatchingLanguageExtension()
        {
            LanguageKindFlags flags = LanguageFlags;
            // ChatOnly is checked first and yields no suffix even when another language is set;
            // the Japanese suffix is _jp, unlike the ja short code.
            if ((flags & LanguageKindFlags.ChatOnly) == LanguageKindFlags.ChatOnly)
                return "";
            else if ((flags & LanguageKindFlags.English) == LanguageKindFlags.English)
                return "";
            else if ((flags & LanguageKindFlags.German) == LanguageKindFlags.German)
                return "_de";
            else if ((flags & LanguageKindFlags.French) == LanguageKindFlags.French)
                return "_fr";
            else if ((flags & LanguageKindFlags.Spanish) == LanguageKindFlags.Spanish)
                return "_es";
            else if ((flags & LanguageKindFlags.Chinese) == LanguageKindFlags.Chinese)
                return "_zh";
            else if ((flags & LanguageKindFlags.Korean) == LanguageKindFlags.Korean)
                return "_ko";
            else if ((flags & LanguageKindFlags.Japanese) == LanguageKindFlags.Japanese)
                return "_jp";
            else
                return "";
        }

        public static string GetTargetPatchIniDirectory()
        {
            string lang = GetLanguageShortFromFlags(LanguageFlags);
            // For French this yields LanguagePatchDirectory followed by /ini_fr.
            return LanguagePatchDirectory + "/ini_" + lang;
        }

        public static void GetLanguageInfo()
        {
            string? info = null;
            try {
                info = File.ReadAllText(FilePath);
            } catch {}
            
            // A missing, unreadable or empty file selects All plus English and writes it back;
            // SetLanguageInfo then sees no change, because the flags were already assigned.
            if (string.IsNullOrEmpty(info))
            {
                PrevLanguageFlags = LanguageFlags;
                LanguageFlags = LanguageKindFlags.All | LanguageKindFlags.English;
                SetLanguageInfo(LanguageFlags);
                return;
            }

            // Content that is not an integer leaves the flags and the file unchanged; the text 5
            // becomes the flag value 5.
            if (int.TryParse(info, out int flags))
            {
                PrevLanguageFlags = LanguageFlags;
                LanguageFlags = (LanguageKindFlags)flags;
            }
        }

        /// <summary>
        /// Returns whether the in-memory flags changed, but writes the file in either case,
        /// creating the directory first.
        /// </summary>
        public static bool SetLanguageInfo(LanguageKindFlags eLanguageFlags)
        {
            bool changed = false;
            if (LanguageFlags != eLanguageFlags)
            {
                PrevLanguageFlags = LanguageFlags;
                LanguageFlags = eLanguageFlags;
                changed = true;
            }

            Directory.CreateDirectory(EvdeVia.Helpers.GameProfile.Current.LegacyLauncherDirectory);
            File.WriteAllText(FilePath, ((int)eLanguageFlags).ToString());
            return changed;
        }
    }
}
