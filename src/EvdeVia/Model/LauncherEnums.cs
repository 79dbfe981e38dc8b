/*
 * Shared enumerations: patch progress states, launcher pages, the patching method, theme mode, the
 * game's graphics API and language choices. The LanguageKindFlags values are separate powers of
 * two with None as zero, so several can be combined bitwise and tested with HasFlag.
 */
namespace EvdeVia.Model
{
    public enum PatchAction
    {
        None,
        Downloading,
        Extracting,
        Paused,
        Done,
        Error
    }

    public enum ApplicationPage
    {
        News,
        EasyLogin,
        Settings,
        PatchNotes
    }
}

namespace EvdeVia.Services
{
    public enum PatchingMethod
    {
        New
    }

    public enum ThemeMode
    {
        Dark,
        Light
    }

    public enum GameGraphicsApi
    {
        DirectX11,
        DirectX12,
        Vulkan
    }

    [Flags]
    public enum LanguageKindFlags
    {
        None = 0,
        All = 1,
        ChatOnly = 2,
        English = 4,
        German = 8,
        French = 16,
        Spanish = 32,
        Chinese = 64,
        Korean = 128,
        Japanese = 256
    }
}
