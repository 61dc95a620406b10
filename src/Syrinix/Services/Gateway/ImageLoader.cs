using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Syrinix.Services.Gateway;

/// <summary>
/// The app's brand mark, loaded from embedded images in an "on" and an "off" variant.
/// </summary>
internal static class ImageLoader
{
    /// <summary>
    /// Each variant is loaded on first use. A null result isn't stored, so a failed load is retried
    /// on the next call.
    /// </summary>
    private static BitmapImage? _on, _off;

    private static BitmapImage? Load(string name)
    {
        try
        {
            using var s = typeof(ImageLoader).Assembly.GetManifestResourceStream(name);
            if (s is null) return null;
            // OnLoad copies the pixels before the using closes the stream. Freeze lets the shared
            // image be used from any thread.
            var bmp = new BitmapImage(); bmp.BeginInit(); bmp.StreamSource = s; bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze();
            return bmp;
        } catch { return null; }   // resource missing/corrupt → fallback, never crash startup
    }
    public static ImageSource? GetLogoImage(bool on) => on ? (_on ??= Load("SYRINIX_APP.Resources.brand_on.png")) : (_off ??= Load("SYRINIX_APP.Resources.brand_off.png"));

    /// <summary>The brand mark with a red halo. Falls back to an empty border
    /// if the resource is missing.</summary>
    public static FrameworkElement CreateLogoElement(double size, bool on, bool pulse)
    {
        var src = GetLogoImage(on);
        // An empty Border of the same size keeps the layout unchanged.
        if (src is null)
            return new Border { Width = size, Height = size };

        var img = new Image
        {
            Source = src, Width = size, Height = size,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
            // Red halo, brighter when on.
            Effect = new DropShadowEffect { Color = Brand, BlurRadius = size * 0.45, ShadowDepth = 0, Opacity = on ? 0.45 : 0.30 }
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

        // The pulse replaces the base opacity, going from 0.2 to 0.95 and back every 1.8 s.
        if (pulse)
            img.Effect.BeginAnimation(DropShadowEffect.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.2, 0.95, TimeSpan.FromSeconds(0.9)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        return img;
    }

    private static readonly Color Brand = Color.FromRgb(255, 89, 38); // #FF5926
}
