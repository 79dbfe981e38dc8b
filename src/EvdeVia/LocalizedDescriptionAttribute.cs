/*
 * Supplies a description attribute whose text is looked up by key through the localization service
 * each time Description is read.
 */
using System.ComponentModel;

namespace EvdeVia
{
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _key;

        private readonly Services.LocalizationService _localizationService;

        public LocalizedDescriptionAttribute(string key)
        {
            this._key = key;
            _localizationService = App.GetService<Services.LocalizationService>()!;
        }

        public override string Description => _localizationService.GetValue(_key, false);
    }
}
