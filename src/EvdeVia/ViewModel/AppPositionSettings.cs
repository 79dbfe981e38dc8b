/*
 * Keeps a window's size, position, state and display scales as observable properties; the toolkit
 * generates a public property for each field that raises PropertyChanged, so bound views see every
 * change.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvdeVia.ViewModel;

[INotifyPropertyChanged]
public partial class AppPositionSettings
{
    public const double DefaultWindowWidth = 1280;
    public const double DefaultWindowHeight = 720;
    
    /// <summary>
    /// Sets defaults through the generated properties; Top and Left stay 0, and Scale, ShowKnight
    /// and TextScale repeat their field initializers.
    /// </summary>
    public AppPositionSettings()
    {
        Width = DefaultWindowWidth;
        Height = DefaultWindowHeight;
        State = WindowState.Normal;
        Scale = 1.0;
        ShowKnight = true;
        TextScale = 1.0;
    }
    
    [ObservableProperty]
    private double _height;
    
    [ObservableProperty]
    private double _width;
    
    [ObservableProperty]
    private double _top;
    
    [ObservableProperty]
    private double _left;
    
    [ObservableProperty]
    private WindowState _state;
    
    [ObservableProperty]
    private double _scale = 1.0;
    
    [ObservableProperty]
    private bool _showKnight = true;
    
    [ObservableProperty]
    private double _textScale = 1.0;
    
    [ObservableProperty]
    private int _windowSizeDefaultsRevision;
}
