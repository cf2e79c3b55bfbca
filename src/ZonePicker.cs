/*
 * Lets the user drag a free rectangle over the whole virtual screen, which is dimmed by a 30%
 * black form. Pressing the left button starts a drag, moving repaints the box with its pixel size,
 * and releasing validates it. A clipped box of at least 40 by 25 is stored in screen coordinates
 * as Selection and closes the form with OK. Escape closes it with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ArcheAgeLive;

// Simple sous-zone libre, possiblement à cheval sur deux écrans.
internal sealed class ZonePicker : Form
{
   private Point start;
   private Point end;
   private bool dragging;
   /// <summary>
   /// Set only when the form closes with OK. It is in screen coordinates.
   /// </summary>
   internal Rectangle Selection { get; private set; }

   internal ZonePicker()
   {
      Text = "ArcheAgeLive · Sélection de la zone des dégâts";
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      // Spans every monitor, including negative coordinates left of or above the primary screen.
      Bounds = SystemInformation.VirtualScreen;
      TopMost = true;
      BackColor = Color.Black;
      Opacity = 0.30d;
      DoubleBuffered = true;
      Cursor = Cursors.Cross;
      ShowInTaskbar = true;
      // Lets Escape reach KeyDown whatever control has focus.
      KeyPreview = true;
      MouseDown += (_, e) =>
      {
         if (e.Button != MouseButtons.Left) return;
         start = end = e.Location;
         dragging = true;
         // Capture keeps move and release events coming even outside the form.
         Capture = true;
      };
      MouseMove += (_, e) =>
      {
         if (!dragging) return;
         end = e.Location;
         Invalidate();
      };
      MouseUp += (_, e) =>
      {
         if (!dragging || e.Button != MouseButtons.Left) return;
         end = e.Location;
         Capture = false;
         Rectangle box = Rectangle.Intersect(Box(), ClientRectangle);
         // A box that is too small, for example 30 by 100, is discarded and repainted away so the
         // user can drag again.
         if (box.Width < 40 || box.Height < 25) { dragging = false; Invalidate(); return; }
         // The client position is converted to screen coordinates because the form itself can
         // start at negative virtual-screen coordinates.
         Selection = new Rectangle(PointToScreen(box.Location), box.Size);
         DialogResult = DialogResult.OK;
         Close();
      };
      KeyDown += (_, e) =>
      {
         if (e.KeyCode != Keys.Escape) return;
         DialogResult = DialogResult.Cancel;
         Close();
      };
   }

   /// <summary>
   /// Normalizes any drag direction. A start of (200,50) and an end of (100,150) give LTRB
   /// 100,50,200,150.
   /// </summary>
   private Rectangle Box() => Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));

   protected override void OnPaint(PaintEventArgs e)
   {
      base.OnPaint(e);
      using Pen pen = new(Color.Aquamarine, 3);
      Rectangle box = Rectangle.Intersect(Box(), ClientRectangle);
      if (dragging)
      {
         e.Graphics.DrawRectangle(pen, box);
         string size = $"{box.Width} × {box.Height} px";
         SizeF measured = e.Graphics.MeasureString(size, Font);
         // Keeps the size label inside the form near the box's top-left corner.
         float textX = Math.Clamp(box.Left + 8, 0, Math.Max(0, ClientSize.Width - measured.Width - 8));
         float textY = Math.Clamp(box.Top + 8, 0, Math.Max(0, ClientSize.Height - measured.Height - 8));
         e.Graphics.FillRectangle(Brushes.Black, textX - 3, textY - 2, measured.Width + 6, measured.Height + 4);
         e.Graphics.DrawString(size, Font, Brushes.Aquamarine, textX, textY);
      }
      // The hint is drawn 30 px inside the monitor under the cursor.
      Screen screen = Screen.FromPoint(Cursor.Position);
      Point local = PointToClient(screen.Bounds.Location);
      e.Graphics.DrawString("ArcheAgeLive · sélection libre sur tes écrans · relâche pour valider · Échap : annuler", Font, Brushes.White, local.X + 30, local.Y + 30);
   }
}
