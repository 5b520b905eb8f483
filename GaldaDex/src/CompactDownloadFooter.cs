/*
 * Builds a fixed-height footer grid from controls the caller creates and keeps. It first clears
 * their sizes, margins and alignment so the grid decides their layout. It then makes the three
 * text blocks single-line and trimmed, each with a tooltip showing its full text. The path goes in
 * row 0, a row of pause, byte count, speed and percent goes in row 2, and the progress bar goes in
 * row 4; rows 1 and 3 are gaps. Each control can have only one parent panel, so the ones passed in
 * must not already sit in another panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GaldaDex.Services;
using GaldaDex.Models;

namespace GaldaDex
{
    internal static class CompactDownloadFooter
    {
        internal static Grid Create(TextBlock path, Button pause, TextBlock bytes, TextBlock speed,
                                    Border percent, ProgressBar progress)
        {
            var host = new Grid { ClipToBounds = true, UseLayoutRounding = true };
            // Row heights 16+3+26+4+5 give a footer exactly 54 px tall; ClipToBounds cuts off
            // anything larger.
            foreach (var height in new[] { 16d, 3, 26, 4, 5 })
                host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });

            foreach (var item in new FrameworkElement[] { path, pause, bytes, speed, percent, progress })
            {
                // NaN means Auto, which removes any size set earlier; the pause button and the
                // progress bar get explicit heights again further down.
                item.Width = item.Height = double.NaN;
                item.Margin = new Thickness(0);
                item.HorizontalAlignment = HorizontalAlignment.Stretch;
                item.VerticalAlignment = VerticalAlignment.Top;
                item.ClipToBounds = true;
            }
            foreach (var text in new[] { path, bytes, speed })
            {
                text.TextWrapping = TextWrapping.NoWrap;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip is bound to the block's own Text, so it follows every update and
                // still shows text cut off by the ellipsis.
                text.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = text });
            }

            host.Children.Add(path);
            var meta = new Grid { ClipToBounds = true };
            // Columns are pause, 8 px gap, bytes (star, takes what is left), gap, speed, gap,
            // percent; the Auto columns size to each control within its min/max width.
            foreach (var width in new[] { GridLength.Auto, new GridLength(8), new GridLength(1, GridUnitType.Star),
                                          new GridLength(8), GridLength.Auto, new GridLength(8), GridLength.Auto })
                meta.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            // Keep every interactive element inside a responsive content width.
            pause.MinWidth = 80; pause.MaxWidth = 108; pause.Height = 24;
            // A MinWidth of 0 lets the byte text shrink to nothing on narrow widths instead of
            // pushing speed and percent out.
            bytes.MinWidth = 0;
            speed.MinWidth = 64; speed.MaxWidth = 90; speed.TextAlignment = TextAlignment.Right;
            percent.MinWidth = 32; percent.MaxWidth = 40;
            foreach (var item in new[] { (element: (FrameworkElement)pause, column: 0),
                                         (element: (FrameworkElement)bytes, column: 2),
                                         (element: (FrameworkElement)speed, column: 4),
                                         (element: (FrameworkElement)percent, column: 6) })
            {
                Grid.SetColumn(item.element, item.column);
                meta.Children.Add(item.element);
            }
            // The path block gets no row set, so it stays in row 0.
            Grid.SetRow(meta, 2);
            host.Children.Add(meta);
            Grid.SetRow(progress, 4);
            // A height of 5 matches row 4, so the bar fills its row exactly.
            progress.Height = 5;
            host.Children.Add(progress);
            return host;
        }
    }
}
