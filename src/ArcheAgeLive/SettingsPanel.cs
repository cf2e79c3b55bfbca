/*
 * Builds the settings overlay: one scrollable stack of checkboxes, sliders, choice-button rows and
 * action buttons, each bound through a setter delegate to a field of the Shell's Options. Every
 * edit runs its setter and then Changed, which normalizes the options, reapplies them across the
 * app, redraws the meter with the latest data and restarts a 500 ms timer. A burst of edits
 * therefore ends in one save after the last one, and closing the panel saves at once. The lock and
 * auto-detect toggles go through Shell methods rather than writing the option directly.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ArcheAgeLive;

internal sealed class SettingsPanel : Overlay
{
    /// <summary>
    /// Debounce timer: Changed restarts it on each edit, and Tick stops it, so Save runs once, 500
    /// ms after the last edit.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    internal SettingsPanel(Shell app) : base(app, "ArcheAgeLive · Paramètres", 475)
    {
        Layout.Children.Add(Header("PARAMÈTRES · ARCHEAGELIVE", Ui.Icon("close", Close, "Fermer les paramètres")));
        StackPanel p = new() { Margin = new Thickness(5) };
        Layout.Children.Add(new ScrollViewer
        {
            Content = p,
            MaxHeight = Math.Max(300, Math.Min(570, SystemParameters.WorkArea.Height / app.Options.Scale - 130)),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        p.Children.Add(Ui.Button("Compte Obronex · connexion et profil", app.OpenAccount));
        Ui.Label(p, "Apparence", "Les réglages s’appliquent à la barre et aux panneaux. Le texte reste lisible lorsque tu diminues l’opacité du fond.");
        // The option is stored as a fraction and shown as a percent, so slider value 60 stores
        // 0.6.
        Slider(p, "Opacité du fond", 15, 100, app.Options.BackgroundOpacity * 100, v => app.Options.BackgroundOpacity = v / 100, " %");
        // Same percent conversion for scale: 125 stores 1.25.
        Slider(p, "Taille de l’interface", 75, 150, app.Options.Scale * 100, v => app.Options.Scale = v / 100, " %");
        Check(p, "Flou d’arrière-plan Windows", app.Options.Blur, v => app.Options.Blur = v);
        TextBlock blurNote = Ui.Text("Le rendu du flou dépend de Windows ; l’opacité reste réglable dans tous les cas.", 10, "#ADBDD4");
        blurNote.TextWrapping = TextWrapping.Wrap;
        p.Children.Add(blurNote);
        Check(p, "Toujours au premier plan", app.Options.Topmost, v => app.Options.Topmost = v);
        Check(p, "Ancrer les fenêtres aux bords du jeu", app.Options.Anchoring, v => app.Options.Anchoring = v);
        Check(p, "Verrouiller le déplacement", app.Options.Locked, app.SetLock);
        Ui.Gap(p, 15);
        Ui.Label(p, "Combat et capture", "La source est la lecture des chiffres à l’écran, en solo. Aucun besoin de Npcap. Les changements de lecture s’appliquent au prochain combat.");
        p.Children.Add(Ui.Text("Nom affiché", 10, "#ADBDD4"));
        TextBox name = new() { Text = app.Options.Character, MaxLength = 40, Margin = new Thickness(0, 5, 0, 8) };
        // Every keystroke stores the name and calls Changed, so the save waits until typing pauses
        // for 500 ms.
        name.TextChanged += (_, _) => { app.Options.Character = name.Text; Changed(); };
        p.Children.Add(name);
        Check(p, "Lire mon pseudo dans l’écran Character", app.Options.AutoName, v => app.Options.AutoName = v);
        Check(p, "Détecter et enchaîner les combats automatiquement", app.Options.AutoDetect, app.SetAutoDetect);
        Ui.Label(p, "Remise à zéro automatique", "Après 30 secondes sans dégâts détectés, le compteur repart à zéro. Le combat reste dans l’historique.");
        Choices(p, "Durée du mode manuel / mannequin",
            new[] { ("30 secondes", 30), ("1 minute", 60), ("Libre", 0) }, app.Options.Duration, v => app.Options.Duration = v);
        Choices(p, "Fréquence de lecture",
            new[] { ("Précise", 50), ("Équilibrée", 100), ("Économe", 150) }, app.Options.IntervalMs, v => app.Options.IntervalMs = v);
        Check(p, "Élargir la zone autour de la sélection", app.Options.ExpandedZone, v => app.Options.ExpandedZone = v);
        Check(p, "Diagnostic local : garder les images de la zone", app.Options.Diagnostic, v => app.Options.Diagnostic = v);
        TextBlock diagnostics = Ui.Text("Diagnostic désactivé par défaut. Si activé : 32 Mo maximum par combat, uniquement sur ce PC. Les journaux des montants lus sont conservés.", 10, "#ADBDD4");
        diagnostics.TextWrapping = TextWrapping.Wrap;
        p.Children.Add(diagnostics);
        p.Children.Add(Ui.Button("Choisir la zone des dégâts", app.SelectZone));
        System.Drawing.Rectangle z = app.Options.Zone;
        // The text is built once, so it shows the zone saved when the panel was created.
        p.Children.Add(Ui.Text($"Zone enregistrée : {z.Width} × {z.Height} · {z.X}, {z.Y}", 10, "#ADBDD4"));
        Ui.Gap(p, 15);
        Ui.Label(p, "Comportement en jeu", null);
        Check(p, "Masquer la barre et le compteur hors du jeu", app.Options.AutoHide, v => app.Options.AutoHide = v);
        Check(p, "Fermer ArcheAgeLive après la fermeture du jeu", app.Options.AutoClose, v => app.Options.AutoClose = v);
        TextBlock shortcuts = Ui.Text("Ctrl + Maj + L : masquer / afficher\nCtrl + Maj + P : pause / reprise\nL’icône près de l’horloge permet toujours de réafficher l’application.", 11, "#B9C6E6");
        shortcuts.TextWrapping = TextWrapping.Wrap;
        p.Children.Add(Ui.Card(shortcuts, "#55253850", 10));
        // The warning appears only when Shell reports that the shortcuts are unavailable.
        if (!app.ShortcutsAvailable)
        {
            TextBlock warning = Ui.Text("Un raccourci est déjà utilisé par un autre logiciel. Utilise la barre ou l’icône près de l’horloge.", 11, "#E8C68E");
            warning.TextWrapping = TextWrapping.Wrap;
            p.Children.Add(warning);
        }
        Ui.Gap(p, 12);
        Ui.Label(p, "ArcheAgeLive · 0.1.0 bêta 7", "Application indépendante d’AionLive. Les dégâts cachés ou superposés peuvent manquer. Les dégâts d’autres joueurs ne sont pas séparés : usage solo.");
        p.Children.Add(Ui.Button("Ouvrir les données locales", () =>
        {
            // UseShellExecute lets the shell open the folder path instead of trying to start it as
            // a program.
            Process.Start(new ProcessStartInfo(Store.Folder) { UseShellExecute = true });
        }));
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); app.Save(); };
        // Closing cancels any pending tick and saves at once, so edits made in the last 500 ms are
        // kept.
        Closed += (_, _) => { saveTimer.Stop(); app.Save(); };
    }
    private void Changed()
    {
        // Options are normalized first, so ApplyAll and the meter render only ever see normalized
        // values.
        OwnerApp.Options.Normalize();
        OwnerApp.ApplyAll();
        OwnerApp.Meter.Render(OwnerApp.Latest);
        // Stop then Start restarts the full 500 ms countdown.
        saveTimer.Stop();
        saveTimer.Start();
    }
    private void Check(Panel p, string caption, bool value, Action<bool> set)
    {
        CheckBox box = new() { Content = caption, IsChecked = value };
        // IsChecked is a nullable bool; comparing with true maps null to false.
        box.Click += (_, _) => { set(box.IsChecked == true); Changed(); };
        p.Children.Add(box);
    }
    private void Slider(Panel p, string caption, double min, double max, double value, Action<double> set, string suffix)
    {
        TextBlock label = Ui.Text(caption + " · " + value.ToString("0") + suffix, 11, "#EAF1FF");
        p.Children.Add(label);
        // Snapping to ticks of 5 moves values in steps of 5, for example 15, 20 and up to 100 for
        // opacity.
        Slider slider = new() { Minimum = min, Maximum = max, Value = value, TickFrequency = 5, IsSnapToTickEnabled = true };
        // This fires on every step while dragging, so set and Changed run for each intermediate
        // value and the label follows the slider.
        slider.ValueChanged += (_, _) =>
        {
            label.Text = caption + " · " + slider.Value.ToString("0") + suffix;
            set(slider.Value);
            Changed();
        };
        p.Children.Add(slider);
    }
    private void Choices(Panel p, string title, (string Label, int Value)[] values, int current, Action<int> set)
    {
        p.Children.Add(Ui.Text(title, 11, "#ADBDD4"));
        StackPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // One list shared by every button's handler, so a click can repaint the whole row.
        List<(Button Button, int Value)> buttons = [];
        foreach ((string label, int value) in values)
        {
            // The handler is attached below instead, because it must capture this button's value.
            Button button = Ui.Button(label, () => { });
            buttons.Add((button, value));
            button.Background = Ui.Brush(value == current ? "#405C85" : "#253448");
            button.Click += (_, _) =>
            {
                set(value);
                // The clicked value's button gets the highlight colour and every other button in
                // the row the normal colour.
                foreach (var item in buttons) item.Button.Background = Ui.Brush(item.Value == value ? "#405C85" : "#253448");
                Changed();
            };
            row.Children.Add(button);
        }
        p.Children.Add(row);
    }
}
