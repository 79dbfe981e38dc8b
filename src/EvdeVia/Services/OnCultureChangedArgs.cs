using System.Globalization;

namespace EvdeVia.Services;

/// <summary>
/// On culture change args class
/// </summary>
public class OnCultureChangedArgs : EventArgs
{
  /// <summary>
  /// Culture info
  /// </summary>
  public CultureInfo CultureInfo { get; set; }
}
