/*
 * Shows a borderless, transparent 224×224 window centered on screen, with no taskbar entry and no
 * focus taken. It displays one of two packaged logos, chosen by the orange flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DalvoLor;

internal sealed class StartupLogoWindow : Window
{
    public StartupLogoWindow(bool orange)
    {
        Title = "汇墨启动图标";
        Width = Height = 224;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The 122.4×144 image is scaled uniformly and centered inside a 144×144 grid.
        var image = new Image {
            Source = new BitmapImage(new Uri("pack://application:,,,/" + (orange ? "app-logo-orange.png" : "app-logo.png"))),
            Width = 122.4, Height = 144, Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var clip = new Grid {
            Width = 144, Height = 144,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        clip.Children.Add(image);
        Content = new Grid { Children = { clip } };
    }
}
