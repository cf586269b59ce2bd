/*
 * Shows a shortcut as a row of styled key caps, one bordered label per key part. Setting either
 * the shortcut or the key font size calls Rebuild through the dependency property callbacks.
 * Rebuild discards the old caps, creates new ones and sets the screen-reader name to the
 * shortcut's display text.
 */
namespace DraveRio.UI;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DraveRio.Core;

internal sealed class KeyCaps : StackPanel
{
    /// <summary>
    /// Both properties share one change callback, so setting the shortcut and then the font size
    /// builds the children twice.
    /// </summary>
    public static readonly DependencyProperty ShortcutProperty = DependencyProperty.Register(nameof(Shortcut), typeof(Shortcut), typeof(KeyCaps), new PropertyMetadata(null, (d, _) => ((KeyCaps)d).Rebuild()));
    public static readonly DependencyProperty KeyFontSizeProperty = DependencyProperty.Register(nameof(KeyFontSize), typeof(double), typeof(KeyCaps), new PropertyMetadata(13.0, (d, _) => ((KeyCaps)d).Rebuild()));

    public KeyCaps()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public Shortcut? Shortcut { get => (Shortcut?)GetValue(ShortcutProperty); set => SetValue(ShortcutProperty, value); }
    public double KeyFontSize { get => (double)GetValue(KeyFontSizeProperty); set => SetValue(KeyFontSizeProperty, value); }

    private void Rebuild()
    {
        Children.Clear();
        // A null shortcut leaves the panel empty and returns before the automation name is set, so
        // that name keeps its earlier text.
        if (Shortcut == null) return;
        foreach (var part in Shortcut.Parts)
            Children.Add(new Border
            {
                Style = (Style)Application.Current.FindResource("KeyCap"),
                Child = new TextBlock { Text = part, FontSize = KeyFontSize, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center }
            });
        AutomationProperties.SetName(this, Shortcut.Display);
    }
}
