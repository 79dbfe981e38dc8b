/*
 * Holds three optional text parts (left, middle, right) that raise change notifications through
 * the toolkit's generated properties and serialize under lowercase JSON names. ToString joins the
 * non-blank parts with ", ", Contains matches a search term in any part regardless of case, and
 * Clone makes a shallow copy.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace EvdeVia.Model
{
    [INotifyPropertyChanged]
    public partial class EasyLoginCharacter : ICloneable
    {
        [ObservableProperty] [property: JsonPropertyName("left")] public string? _left;
        [ObservableProperty] [property: JsonPropertyName("middle")] public string? _middle;
        [ObservableProperty] [property: JsonPropertyName("right")] public string? _right;

        public override string ToString()
        {
            string returnValue = string.Empty;

            if (!string.IsNullOrWhiteSpace(Left))
                returnValue = Left ?? "";

            // Blank parts are skipped without leaving an empty slot, so Left "A", Middle " ",
            // Right "C" gives "A, C".
            if (!string.IsNullOrWhiteSpace(Middle))
            {
                if (!string.IsNullOrWhiteSpace(Left))
                    returnValue += ", " + Middle;
                else
                    returnValue = Middle ?? "";
            }

            if (!string.IsNullOrWhiteSpace(Right))
            {
                // Checking both earlier parts tells whether returnValue already holds text that
                // needs a separator.
                if (!string.IsNullOrWhiteSpace(Left) || !string.IsNullOrWhiteSpace(Middle))
                    returnValue += ", " + Right;
                else
                    returnValue = Right ?? "";
            }

            return returnValue;
        }

        public bool Contains(string searchTerm)
        {
            // An empty term returns false here, although a plain string Contains would match
            // everything.
            if (string.IsNullOrEmpty(searchTerm))
                return false;

            // IsNullOrEmpty lets whitespace-only parts be searched, unlike the blank check in
            // ToString.
            if (!string.IsNullOrEmpty(Left) && Left.ToLower().Contains(searchTerm.ToLower()))
                return true;
            if (!string.IsNullOrEmpty(Middle) && Middle.ToLower().Contains(searchTerm.ToLower()))
                return true;
            if (!string.IsNullOrEmpty(Right) && Right.ToLower().Contains(searchTerm.ToLower()))
                return true;

            return false;
        }

        public object Clone()
        {
            // Every field is copied as is, including any PropertyChanged subscribers.
            return MemberwiseClone();
        }
    }
}
