/*
 * Plain data holders for the view model: a language choice with an icon and a culture, a screen
 * resolution compared by width and height, and a background image with an id and a name.
 */
using System;
using System.Globalization;

namespace EvdeVia.ViewModel
{
    public class LanguageItem
    {
        public string? IconPath { get; set; }
        public CultureInfo? Culture { get; set; }
    }

    public class ResolutionItem : IEquatable<ResolutionItem>
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public bool Equals(ResolutionItem? other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Width.Equals(other.Width) && Height.Equals(other.Height);
        }

        public override int GetHashCode()
        {
            // XOR gives 800x600 and 600x800 the same hash, but Equals still tells them apart.
            return Width.GetHashCode() ^ Height.GetHashCode();
        }
    }

    public class BackgroundImage
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public BackgroundImage(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
