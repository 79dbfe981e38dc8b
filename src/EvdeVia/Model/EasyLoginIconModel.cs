/*
 * Holds an icon name and background colour with change notifications, and can copy itself
 * shallowly.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvdeVia.Model
{
    [INotifyPropertyChanged]
    public partial class EasyLoginIconModel() : ICloneable
    {
        [ObservableProperty]
        public string _iconName;

        [ObservableProperty]
        public string _backgroundColor;

        public object Clone()
        {
            // The copy shares the original's string references.
            return this.MemberwiseClone();
        }
    }
}
