/*
 * Provides a base for borderless, transparent WPF overlay windows and keeps chosen windows pinned
 * to the game client area. Overlay wraps its content in a rounded Surface and applies the owner's
 * Options, such as topmost, background opacity, scale and blur, once the native window exists.
 * Header rows let the user drag the window, and a finished drag hands the window to
 * OwnerApp.SnapWindow. WindowAnchoring maps windows to placements and moves them whenever the game
 * client bounds change. It saves the placements of the shell and its Meter back into Options.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Button = System.Windows.Controls.Button;
using Rectangle = System.Drawing.Rectangle;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;

namespace ArcheAgeLive;

// Base commune des fenêtres flottantes : thème, déplacement et ancrage.
internal class Overlay : Window
{
   protected readonly Shell OwnerApp;
   /// <summary>
   /// The unscaled surface width. Apply sets it on Surface every time, and the scale transform then
   /// enlarges it.
   /// </summary>
   private readonly double baseWidth;
   protected readonly Border Surface = new()
   {
      CornerRadius = new CornerRadius(12),
      BorderThickness = new Thickness(1),
      BorderBrush = Ui.Brush("#55657B98"),
      Padding = new Thickness(9)
   };
   protected readonly StackPanel Layout = new();

   public Overlay(Shell app, string title, double width)
   {
      OwnerApp = app;
      baseWidth = width;
      Title = title;
      WindowStyle = WindowStyle.None;
      AllowsTransparency = true;
      Background = Brushes.Transparent;
      ShowInTaskbar = true;
      ResizeMode = ResizeMode.NoResize;
      SizeToContent = SizeToContent.WidthAndHeight;
      FontFamily = new FontFamily("Segoe UI");
      Foreground = Ui.Brush("#EAF1FF");
      Surface.Child = Layout;
      Content = Surface;
      // Apply waits for SourceInitialized, when WPF has created the native window handle, because
      // it also passes this window to Native.Appearance.
      SourceInitialized += (_, _) => Apply();
      // Any move, show or hide asks the owner to recompute its excluded region.
      LocationChanged += (_, _) => app.UpdateExcluded();
      IsVisibleChanged += (_, _) => app.UpdateExcluded();
   }

   internal void Apply()
   {
      Preferences options = OwnerApp.Options;
      Topmost = options.Topmost;
      // BackgroundOpacity is a 0 to 1 fraction turned into an alpha byte over a fixed dark color.
      // For example, 0.8 gives (byte)204.
      Surface.Background = new SolidColorBrush(Color.FromArgb((byte)(options.BackgroundOpacity * 255), 24, 33, 47));
      Surface.Width = baseWidth;
      // LayoutTransform takes part in layout, so SizeToContent grows the window with the scale. A
      // base width of 300 at scale 1.5 gives 450 DIP.
      Surface.LayoutTransform = new ScaleTransform(options.Scale, options.Scale);
      Native.Appearance(this, options.Blur);
   }

   protected DockPanel Header(string title, params UIElement[] controls)
   {
      DockPanel row = new() { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
      row.Background = Brushes.Transparent;
      // Each control docks right, so the first one added sits rightmost. Adding them in reverse
      // keeps the given left-to-right order.
      foreach (UIElement control in controls.Reverse())
      {
         DockPanel.SetDock(control, Dock.Right);
         row.Children.Add(control);
      }

      TextBlock text = Ui.Text(title, 11, "#EAF1FF");
      text.FontWeight = FontWeights.SemiBold;
      // The title goes last so LastChildFill gives it the remaining width on the left.
      row.Children.Add(text);
      row.MouseLeftButtonDown += (_, e) =>
      {
         // Double clicks and the Locked option both leave the window in place.
         if (e.ClickCount != 1 || OwnerApp.Options.Locked) return;
         // Un bouton placé dans l'en-tête garde son propre clic, mais pas le déplacement.
         for (DependencyObject? source = e.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
         {
            if (source is Button) return;
            // The walk stops at the row, so buttons outside the header never block the drag.
            if (ReferenceEquals(source, row)) break;
         }

         // DragMove returns once the mouse is released, and only then does the window snap. It
         // throws InvalidOperationException when the left button is no longer down, and that case
         // skips the snap.
         try { DragMove(); OwnerApp.SnapWindow(this); } catch (InvalidOperationException) { }
      };
      return row;
   }

   internal void Place(double x, double y)
   {
      double width = SystemParameters.VirtualScreenWidth;
      double height = SystemParameters.VirtualScreenHeight;
      // The clamp keeps at least 100 by 60 DIP on the virtual screen. With left 0 and width 3840,
      // an x of 5000 becomes 3740.
      Left = Math.Clamp(x, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenLeft + width - 100);
      Top = Math.Clamp(y, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenTop + height - 60);
   }

   internal Rectangle PhysicalBounds()
   {
      if (!IsVisible) return Rectangle.Empty;
      Point start = PointToScreen(new Point(0, 0));
      Point end = PointToScreen(new Point(ActualWidth, ActualHeight));
      // PointToScreen yields device pixels, which are truncated to int.
      return Rectangle.FromLTRB((int)start.X, (int)start.Y, (int)end.X, (int)end.Y);
   }
}

internal sealed class WindowAnchoring
{
   private Shell shell; // application owner
   /// <summary>
   /// Holds the windows currently pinned and their relative placement inside the game client.
   /// </summary>
   private readonly Dictionary<Window, WindowAnchorPlacement> attached = new();
   /// <summary>
   /// The last client bounds applied, so Update can skip its work while the game window stays put.
   /// </summary>
   private Rectangle? lastBounds;

   public WindowAnchoring(Shell app) => shell = app;

   internal void Restore()
   {
      WindowAnchorPlacement? saved = shell.Options.BarAnchor;
      // Only placements marked Attached come back. The forced Update then moves them even if the
      // bounds match the cache.
      if (saved?.Attached == true) attached[shell] = saved;
      WindowAnchorPlacement? meterSaved = shell.Options.MeterAnchor;
      if (meterSaved?.Attached == true) attached[shell.Meter] = meterSaved;
      Update(force: true);
   }

   internal void Snap(Window window)
   {
      // The window is detached first, so a drop away from the client leaves it free and saves a
      // null anchor.
      attached.Remove(window);
      WindowAnchorPlacement? placement = null;
      if (shell.Options.Anchoring && Native.GameClientBounds() is { } client)
      {
         Point pixels = window.PointToScreen(new Point(0, 0));
         Point far = window.PointToScreen(new Point(window.ActualWidth, window.ActualHeight));
         DpiScale dpi = VisualTreeHelper.GetDpi(window);
         (WindowAnchorPlacement placed, PointF location) = WindowAnchorPlacement.Snap(
            new RectangleF((float)pixels.X, (float)pixels.Y, (float)(far.X - pixels.X), (float)(far.Y - pixels.Y)),
            client,
            (float)(20 * dpi.DpiScaleX));
         if (placed.Attached)
         {
            placement = placed;
            attached[window] = placement;
            Move(window, location);
         }
      }

      // Only the shell and its Meter persist their anchor, while other windows stay pinned only in
      // memory.
      if (window == shell) shell.Options.BarAnchor = placement;
      else if (window == shell.Meter) shell.Options.MeterAnchor = placement;
   }

   internal void Update(bool force = false)
   {
      if (!shell.Options.Anchoring || Native.GameClientBounds() is not { } bounds) return;
      if (!force && lastBounds == bounds) return;
      lastBounds = bounds;
      // The loop works on a snapshot because it may remove entries from the dictionary.
      foreach ((Window window, WindowAnchorPlacement placement) in attached.ToArray())
      {
         // Unloaded windows are dropped for good, while hidden ones keep their anchor but are not
         // moved.
         if (!window.IsLoaded) { attached.Remove(window); continue; }
         if (!window.IsVisible) continue;
         DpiScale dpi = VisualTreeHelper.GetDpi(window);
         // The window size in DIP is scaled to pixels to match the client bounds.
         PointF desired = placement.Resolve(bounds, (float)(window.ActualWidth * dpi.DpiScaleX), (float)(window.ActualHeight * dpi.DpiScaleY));
         Move(window, desired);
      }
   }

   private static void Move(Window window, PointF desired)
   {
      Point actual = window.PointToScreen(new Point(0, 0));
      DpiScale dpi = VisualTreeHelper.GetDpi(window);
      // The pixel offset is divided by the DPI scale because Left and Top are in DIP. Desired 300
      // and actual 250 at 1.25 gives Left += 40.
      window.Left += (desired.X - actual.X) / dpi.DpiScaleX;
      window.Top += (desired.Y - actual.Y) / dpi.DpiScaleY;
   }
}
