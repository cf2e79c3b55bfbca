/*
 * Two overlay windows built on Overlay that show fight readings held by the owning Shell.
 * HistoryPanel lists OwnerApp.History as buttons on the left and rebuilds a detail column for the
 * selected Fight: a summary, a cumulative-damage chart, a hit list, and exports to clipboard text,
 * an offscreen-rendered PNG or indented JSON. MeterPanel is a compact live meter. Its constructor
 * builds the row once, and Render pushes each ReadingState into those existing text blocks. Its
 * header buttons are rebuilt whenever pause, lock or fight state changes, so their icons follow
 * Shell state.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ArcheAgeLive;
/// <summary>
/// Browser of recorded fights, with one list button per Fight and a detail column for the one
/// selected.
/// </summary>
internal sealed class HistoryPanel : Overlay
{
    private readonly StackPanel list = new(), detail = new();
    /// <summary>
    /// Refresh sets this to the first history entry only when it is null, so an earlier pick is
    /// kept as is without checking that it is still in History.
    /// </summary>
    private Fight? selected;
    /// <summary>
    /// The list column is fixed at 170 px and the detail column takes the rest, both scrolling past
    /// 490 px. Refresh runs last so the window opens already filled.
    /// </summary>
    internal HistoryPanel(Shell app) : base(app, "ArcheAgeLive · Historique", 650)
    { Layout.Children.Add(Header("COMBATS · HISTORIQUE LOCAL", Ui.Icon("close", Close, "Fermer l’historique"))); var host = new Grid(); host.ColumnDefinitions.Add(new() { Width = new(170) }); host.ColumnDefinitions.Add(new()); host.Children.Add(new ScrollViewer { Content = list, MaxHeight = 490, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new(0,0,10,0) }); var d=new ScrollViewer { Content=detail, MaxHeight=490, VerticalScrollBarVisibility=ScrollBarVisibility.Auto }; Grid.SetColumn(d,1); host.Children.Add(d); Layout.Children.Add(host); Refresh(); }
    /// <summary>
    /// Rebuilds every button from History. Each lambda captures its own loop variable f, so
    /// clicking shows that button's fight.
    /// </summary>
    internal void Refresh() { list.Children.Clear(); foreach (var f in OwnerApp.History) { var b=Ui.Button($"{f.Started.LocalDateTime:dd/MM · HH:mm}\n{f.Dps:N1} DPS · {f.Hits.Count} coups",()=>{selected=f;ShowDetails();}); b.HorizontalContentAlignment=HorizontalAlignment.Left; list.Children.Add(b);} selected ??= OwnerApp.History.FirstOrDefault(); ShowDetails(); }
    internal void ShowFight(Fight fight) { selected=fight; ShowDetails(); }
    /// <summary>
    /// Clears and refills the detail column from scratch. With nothing selected it shows only the
    /// empty-state label.
    /// </summary>
    private void ShowDetails()
    { detail.Children.Clear(); if(selected==null){Ui.Label(detail,"Aucun combat enregistré","Les combats détectés automatiquement apparaîtront ici. Les 30 derniers combats non vides sont conservés.");return;} var f=selected;
      Ui.Label(detail,f.Character,$"{f.Started.LocalDateTime:dd/MM/yyyy · HH:mm} · {f.Seconds:0.0} s de mesure");
      var summary=Ui.Text($"{f.Dps:N1} DPS lu\n{f.Total:N0} dégâts · {f.Hits.Count} coups · {f.Criticals} critiques",16,"#EAF1FF"); summary.LineHeight=24; detail.Children.Add(Ui.Card(summary,"#55253850",10));
      detail.Children.Add(Ui.Text($"{f.Rejected} lecture(s) écartée(s) · {f.Frames} images analysées",10,"#B4C4DD"));
      detail.Children.Add(Chart(f));
      var actions=new WrapPanel(); actions.Children.Add(Ui.Button("Copier le bilan",()=>Copy(f))); actions.Children.Add(Ui.Button("Exporter PNG",()=>SaveImage(f))); actions.Children.Add(Ui.Button("Exporter JSON",()=>SaveJson(f))); detail.Children.Add(actions); Ui.Gap(detail,8);
      Ui.Label(detail,"Dégâts reconnus","Temps · type · montant. Les compétences ne sont pas identifiées par la lecture visuelle.");
      // Hits are sorted by At, which is in milliseconds, and capped at 500 lines; 12345 ms prints
      // as " 12.3s". The alignment widths keep the Consolas columns lined up.
      foreach(var h in f.Hits.OrderBy(h=>h.At).Take(500)){ var line=Ui.Text($"{h.At/1000.0,5:0.0}s    {(h.Critical?"Critique":"Normal"),-9}    {h.Value,7:N0}",11,h.Critical?"#E7CD83":"#CEDBED"); line.FontFamily=new FontFamily("Consolas"); detail.Children.Add(line); }
      if(f.Hits.Count>500) detail.Children.Add(Ui.Text("Affichage limité à 500 coups · export JSON complet.",10,"#ADBDD4"));
    }
    /// <summary>
    /// Points start at (0,80). x is the hit time as a share of the fight length across 390 px,
    /// clamped to 390. y drops by the cumulative share of Total over 73 px, so the full total ends
    /// at y=7. Math.Max(1, …) avoids dividing by zero and also treats fights under one second as
    /// one second long. Example: Seconds=20, a hit at 5000 ms with half the total gives (97.5,
    /// 43.5).
    /// </summary>
    private static FrameworkElement Chart(Fight f)
    { var panel=new StackPanel{Margin=new(0,10,0,10)}; panel.Children.Add(Ui.Text("DÉGÂTS CUMULÉS",9,"#AABAD4")); var canvas=new Canvas{Height=85,Width=395,ClipToBounds=true}; var line=new Polyline{Stroke=Ui.Brush("#83CBBE"),StrokeThickness=2}; line.Points.Add(new(0,80)); long cumulative=0; foreach(var h in f.Hits.OrderBy(h=>h.At)){cumulative+=h.Value;line.Points.Add(new(Math.Min(390,h.At/1000.0/Math.Max(1,f.Seconds)*390),80-(double)cumulative/Math.Max(1,f.Total)*73));} canvas.Children.Add(line); panel.Children.Add(canvas); return panel; }
    /// <summary>
    /// Plain-text summary used only by Copy.
    /// </summary>
    private static string Report(Fight f)=>$"ArcheAgeLive · bilan visuel solo\n{f.Character} · {f.Started.LocalDateTime:dd/MM/yyyy HH:mm}\n{f.Dps:N1} DPS lu · {f.Total:N0} dégâts · {f.Hits.Count} coups · {f.Criticals} critiques\n{f.Seconds:0.0}s · {f.Rejected} lectures écartées\nLecture expérimentale des chiffres visibles, total potentiellement incomplet.";
    /// <summary>
    /// Clipboard access can throw, for example when another process holds it, so failures surface
    /// as a message box instead of escaping.
    /// </summary>
    private static void Copy(Fight f){ try { Clipboard.SetText(Report(f)); } catch(Exception e) { MessageBox.Show("Copie impossible : "+e.Message,"ArcheAgeLive"); } }
    /// <summary>
    /// Writes the whole Fight, every hit included, unlike the 500-line view. The default file name
    /// comes from the fight Id.
    /// </summary>
    private void SaveJson(Fight f)
    { var dialog=new SaveFileDialog{Title="Exporter le combat",Filter="Combat JSON|*.json",FileName=f.Id+".json"}; if(dialog.ShowDialog(this)==true){ try{File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(f,new JsonSerializerOptions{WriteIndented=true}));}catch(Exception e){MessageBox.Show(this,e.Message,"Export impossible");}} }
    /// <summary>
    /// Builds a visual tree that is never attached to a window and renders it to a PNG. It returns
    /// early when the dialog is cancelled.
    /// </summary>
    private void SaveImage(Fight f)
    { var dialog=new SaveFileDialog{Title="Exporter un bilan lisible",Filter="Image PNG|*.png",FileName=f.Id+".png"}; if(dialog.ShowDialog(this)!=true)return; try{ var panel=new StackPanel(); panel.Children.Add(Ui.Text("OBRONEX · ARCHEAGELIVE",14,"#B7C6EE")); Ui.Gap(panel,15); panel.Children.Add(Ui.Text(f.Character,26,"#EAF1FF")); var stats=Ui.Text($"{f.Dps:N1} DPS lu    ·    {f.Total:N0} dégâts\n{f.Hits.Count} coups · {f.Criticals} critiques · {f.Seconds:0.0}s",20,"#EAF1FF"); stats.Margin=new(0,12,0,15); panel.Children.Add(stats); panel.Children.Add(Ui.Text($"{f.Started.LocalDateTime:dd/MM/yyyy · HH:mm} · {f.Rejected} lecture(s) écartée(s)",12,"#ADBDD4")); Ui.Gap(panel,16);
      // Only the first 60 hits by time are drawn. The second note line is empty unless hits were
      // cut.
      foreach(var h in f.Hits.OrderBy(h=>h.At).Take(60)){ var t=Ui.Text($"{h.At/1000.0,5:0.0}s     {(h.Critical?"CRITIQUE":"NORMAL"),-10}    {h.Value,8:N0}",15,h.Critical?"#ECD38C":"#E2EAF7"); t.FontFamily=new("Consolas");t.Margin=new(0,4,0,4);panel.Children.Add(t);} Ui.Gap(panel,16); var note=Ui.Text("Lecture visuelle solo · expérimentale · dégâts cachés potentiellement manqués.\n"+(f.Hits.Count>60?"60 premiers coups affichés · export JSON disponible pour le combat complet.":""),11,"#AABCD4"); note.TextWrapping=TextWrapping.Wrap; panel.Children.Add(note);
      // An element outside a window gets no layout pass, so Measure with unbounded height and then
      // Arrange are needed to get ActualHeight. Without them the bitmap height would be zero. The
      // width is fixed at 720 px at 96 DPI and the height is rounded up.
      var root=new Border{Width=720,Background=Ui.Brush("#111C2D"),Padding=new(32),CornerRadius=new(15),Child=panel}; root.Measure(new(720,double.PositiveInfinity)); root.Arrange(new(root.DesiredSize)); root.UpdateLayout(); var bitmap=new RenderTargetBitmap(720,(int)Math.Ceiling(root.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(root); var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var stream=File.Create(dialog.FileName); encoder.Save(stream); }catch(Exception e){MessageBox.Show(this,e.Message,"Export impossible");}
    }
}
/// <summary>
/// Live single-player meter that re-renders from ReadingState and reuses the same controls on every
/// update.
/// </summary>
internal sealed class MeterPanel : Overlay
{
    private Button? pause;
    private readonly Border head = new();
    private readonly StackPanel body = new();
    /// <summary>
    /// Created once and only retargeted by Render, so updates never rebuild the layout.
    /// </summary>
    private readonly TextBlock elapsed = Ui.Text("0.00", 12, "#9DAAFE"), status = Ui.Text("En attente des dégâts du personnage…", 10, "#A9BAD4"), mode = Ui.Text("ARCHEAGE · AUTO · SOLO", 9, "#899EC2"), name = Ui.Text("", 12, "#C5B8E8"), dps = Ui.Text("0", 13, "#EAF1FF"), share = Ui.Text("100 %", 9, "#86E0C8"), damage = Ui.Text("0", 11, "#D8B4D2"), quality = Ui.Text("", 9, "#A8B9D4");
    private readonly Border playerRow = new();

    internal MeterPanel(Shell app) : base(app, "ArcheAgeLive · DPS Meter", 320)
    {
        // Closing only hides the meter unless the app is shutting down. It also records
        // MeterVisible=false and saves, so the hidden state persists.
        Closing += (_, e) => { if (!app.IsShuttingDown) { e.Cancel = true;app.Options.MeterVisible=false; Hide(); app.Save(); } };
        Surface.Padding = new(5); Surface.CornerRadius = new(8); Surface.BorderThickness = new(0);
        Layout.Children.Add(head);BuildHeader();
        Layout.Children.Add(body);
        mode.Margin=new(2,4,0,3);
        var row = new Grid{ Margin = new(6,3,6,3) };
        // NaN marks the one star column, giving a 20 px badge, a flexible name, 76 px DPS and 54
        // px total.
        foreach(var w in new[]{20,double.NaN,76,54})row.ColumnDefinitions.Add(new(){Width=double.IsNaN(w)?new(1,GridUnitType.Star):new(w)});
        var badge=new Border{Width=15,Height=15,Background=Ui.Brush("#916AB5"),CornerRadius=new(8),Child=Ui.Text("◇",10,"#241F40")}; row.Children.Add(badge);
        name.FontWeight=FontWeights.SemiBold;name.TextTrimming=TextTrimming.CharacterEllipsis;Grid.SetColumn(name,1);row.Children.Add(name);
        dps.FontWeight=FontWeights.Bold;dps.HorizontalAlignment=HorizontalAlignment.Right;dps.ToolTip="Dégâts par seconde reconnus";Grid.SetColumn(dps,2);row.Children.Add(dps);
        share.HorizontalAlignment=HorizontalAlignment.Right;share.ToolTip="Part des dégâts reconnus : le compteur suit uniquement le joueur en solo.";
        damage.HorizontalAlignment=HorizontalAlignment.Right;damage.ToolTip="Total des dégâts reconnus";Grid.SetColumn(damage,3);row.Children.Add(damage);
        playerRow.Background=new LinearGradientBrush(Ui.Brush("#C84F8790").Color,Ui.Brush("#B6285866").Color,0);
        playerRow.CornerRadius=new(10);playerRow.Child=row;playerRow.Margin=new(0,3,0,2);playerRow.Cursor=Cursors.Hand;
        // Clicking the player row asks the Shell to open the fight details.
        playerRow.MouseLeftButtonUp += (_,_)=>app.OpenDetails();
        body.Children.Add(playerRow);
        quality.Margin=new(2,2,0,1);
        status.TextWrapping=TextWrapping.Wrap;status.Margin=new(2,3,2,4);
        body.Children.Add(status);
        // Renders the current reading at once instead of waiting for the next update.
        Render(app.Latest);
    }
    /// <summary>
    /// Shrinks a standard icon button to 22×22 for the dense header.
    /// </summary>
    private Button Small(string icon, Action action, string tip)
    {
        var b=Ui.Icon(icon, action, tip);
        b.Width=22;b.Height=22;b.Padding=new(2);
        return b;
    }
    /// <summary>
    /// elapsed is reused across rebuilds, and a WPF element can have only one logical parent. It
    /// must be detached from its old panel before Header adds it again, or that call would throw.
    /// The icons are chosen from the current Paused and Locked state.
    /// </summary>
    internal void BuildHeader()
    {
        if (elapsed.Parent is Panel old) old.Children.Remove(elapsed);
        head.Child=null;
        elapsed.Margin=new(4,0,3,0);
        pause = Small(OwnerApp.Capture.Paused?"play":"pause",OwnerApp.Pause,"Pause / reprendre le relevé · Ctrl + Maj + P");
        var reset=Small("reset",OwnerApp.NewFight,"Nouveau combat · conserver le bilan précédent");
        var btn=Small(OwnerApp.Options.Locked?"lock":"unlock",OwnerApp.ToggleLock,"Verrouiller le déplacement");
        var close=Small("close",OwnerApp.ToggleMeter,"Masquer le DPS Meter");
        head.Child=Header("DPS METER", pause,reset,elapsed,btn,close);
    }
    internal void Render(ReadingState s)
    {
        string msg=s.Status;
        name.Text = s.Character ?? OwnerApp.Options.Character;
        dps.Text = Short((long)Math.Round(s.Dps)) + " DPS";
        damage.Text = Short(s.Total);
        // Minutes and seconds joined by a dot, not a decimal: 125.7 s shows "2.05".
        elapsed.Text = $"{(int)s.Seconds / 60}.{(int)s.Seconds % 60:00}";
        // Pause wins over everything else, and then an empty hit list shows the waiting label.
        mode.Text=OwnerApp.Capture.Paused?"EN PAUSE":s.Hits.Count==0?"EN ATTENTE · SOLO":"DPS PERSONNEL · SOLO";
        bool hasData = s.Hits.Count > 0;
        playerRow.Visibility=Visibility.Visible;
        quality.Visibility=hasData?Visibility.Visible:Visibility.Collapsed;
        // These states keep the status message visible even after hits arrive, because it explains
        // why readings stopped or have not started.
        bool explanatory=OwnerApp.Capture.Paused || msg.StartsWith("Personnage ouvert") || msg.StartsWith("En attente d’ArcheAge") || msg.StartsWith("Lecture interrompue");
        quality.Text=$"{s.Hits.Count} coups  ·  {s.Hits.Count(h=>h.Critical)} critiques";
        quality.ToolTip=$"{s.Rejected} lectures incertaines écartées";
        status.Text=msg;
        // Status is hidden only when hits exist and none of the explanatory states applies.
        status.Visibility=s.Hits.Count>0 && !explanatory ? Visibility.Collapsed : Visibility.Visible;
        playerRow.ToolTip=$"{OwnerApp.Options.Character} · {s.Dps:N1} DPS · {s.Total:N0} dégâts · {s.Hits.Count} coups · {s.Rejected} lectures écartées\nCliquer pour consulter les détails du combat";
    }
    /// <summary>
    /// Under 1000 the number prints raw, under a million it prints as thousands to one decimal
    /// (12345 → "12.3 K"), and above that as millions to two decimals (1234567 → "1.23 M"). The
    /// current culture sets the decimal separator.
    /// </summary>
    private static string Short(long n)=>n<1_000_000 ? n<1000?n.ToString():(n/1000.0).ToString("0.0")+" K"  : (n/1_000_000.0).ToString("0.00")+" M";
    /// <summary>
    /// Start, completion and pause all just rebuild the header, so the pause and lock icons reflect
    /// the new state.
    /// </summary>
    internal void Started() { BuildHeader(); }
    internal void Complete() { BuildHeader(); }
    internal void PauseChanged() { BuildHeader(); }
    /// <summary>
    /// Shows a zeroed reading with the waiting status, as the meter appears before any damage is
    /// seen.
    /// </summary>
    internal void Clear() { Render(new(0,new(),0,0,"Détection automatique · en attente de dégâts",0,null)); }
}
