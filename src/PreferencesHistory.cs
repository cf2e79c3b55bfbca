/*
 * Holds the overlay's user settings and fight history and saves both as indented JSON in a
 * per-user local application data folder. Load reads the settings. If the file cannot be parsed,
 * it falls back to defaults. If there is no file, which is the first start, it seeds the capture
 * zone from earlier files. Save and SaveHistory both go through Write, which writes a temporary
 * file before replacing the target. Fights store only raw hits, and their totals, active time, DPS
 * and critical counts are recomputed on each access. The history is capped at 30 entries on both
 * load and save.
 */
using System.IO;
using System.Text.Json;

namespace ArcheAgeLive;

// ---- Préférences ---------------------------------------------------------
internal sealed class Preferences
{
    public double BackgroundOpacity { get; set; } = 0.82;
    public double Scale { get; set; } = 1;
    public bool Locked { get; set; }
    public bool AutoHide { get; set; }
    public int IdleSeconds { get; set; } = 30;
    public bool Blur { get; set; } = true;
    public bool AutoClose { get; set; }
    public bool Anchoring { get; set; } = true;
    public bool Diagnostic { get; set; }
    public bool Topmost { get; set; } = true;
    public bool ExpandedZone { get; set; } = true;
    public bool AutoCapture { get; set; }
    public int ZoneX { get; set; }
    public int ZoneY { get; set; }
    public int ZoneWidth { get; set; }
    public int ZoneHeight { get; set; }
    public bool AutoName { get; set; } = true;
    public bool AutoDetect { get; set; } = true;
    public int Duration { get; set; } = 30;
    public int IntervalMs { get; set; } = 50;
    public string Character { get; set; } = "Mon personnage";
    public double Left { get; set; } = 80;
    public double Top { get; set; } = 70;
    public double MeterLeft { get; set; } = 80;
    public double MeterTop { get; set; } = 135;
    public bool MeterVisible { get; set; } = true;
    public WindowAnchorPlacement BarAnchor { get; set; }
    public WindowAnchorPlacement MeterAnchor { get; set; }

    /// <summary>
    /// Builds a new rectangle from the four stored integers on every access; SetZone is the reverse
    /// mapping.
    /// </summary>
    public System.Drawing.Rectangle Zone => new(ZoneX, ZoneY, ZoneWidth, ZoneHeight);

    public void SetZone(System.Drawing.Rectangle r) { ZoneX = r.X; ZoneY = r.Y; ZoneWidth = r.Width; ZoneHeight = r.Height; }

    // Valeurs invalides → défauts sûrs.
    public void Normalize()
    {
        // Non-finite values such as NaN fall back to the default before clamping, so an opacity of
        // 3 becomes 1 and 0.05 becomes 0.15; scale is kept between 0.75 and 1.5.
        BackgroundOpacity = Math.Clamp(double.IsFinite(BackgroundOpacity) ? BackgroundOpacity : 0.82, 0.15, 1);
        Scale = Math.Clamp(double.IsFinite(Scale) ? Scale : 1, 0.75, 1.5);
        // Only the listed values survive: a duration of 45 becomes 30, and an interval of 75 ms
        // becomes 50.
        Duration = Duration is 0 or 30 or 60 ? Duration : 30;
        // IdleSeconds is set to 30 on every call, whatever value was stored.
        IdleSeconds = 30;
        IntervalMs = IntervalMs is 50 or 100 or 150 ? IntervalMs : 50;
        if (!double.IsFinite(Left) || !double.IsFinite(Top)) { Left = 80; Top = 70; }
        if (!double.IsFinite(MeterLeft) || !double.IsFinite(MeterTop)) { MeterLeft = 80; MeterTop = 135; }
        // A null name, which deserialization can produce, is replaced before Trim; blank names
        // then get the default, and names over 40 characters keep their first 40.
        Character = (Character ?? "Mon personnage").Trim();
        if (Character.Length == 0) Character = "Mon personnage";
        if (Character.Length > 40) Character = Character[..40];
    }
}

internal static partial class Store
{
    /// <summary>
    /// Settings and history both live here, in two fixed subfolders of the local application data
    /// folder.
    /// </summary>
    internal static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obronex", "ArcheAgeLive");
    internal static string Warning = "";

    /// <summary>
    /// Shared by every Write so all saved files are indented.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    internal static Preferences Load()
    {
        Directory.CreateDirectory(Folder);
        var p = new Preferences();
        var file = Path.Combine(Folder, "settings.json");
        if (File.Exists(file))
        {
            // A JSON document that is literally null deserializes to null, in which case the
            // default instance is kept.
            try { p = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(file)) ?? p; }
            catch
            {
                Warning = "Réglages illisibles : valeurs par défaut utilisées ; ancien fichier conservé.";
                // Keeps a timestamped copy of the unreadable file beside it, because the next Save
                // overwrites settings.json; a failed copy is ignored.
                try { File.Copy(file, file + ".invalid-" + DateTime.Now.ToString("yyyyMMddHHmmss")); } catch { }
            }
        }
        else ImportZone(p);        // premier démarrage : reprise de la zone validée
        // Runs on every path, so defaults, parsed files and imported zones all leave Load already
        // normalized.
        p.Normalize();
        return p;
    }

    /// <summary>
    /// Looks first for zone.json in a sibling folder, otherwise for a log file; any missing file,
    /// parse error or missing property is swallowed and the zone stays at its zero default.
    /// </summary>
    static void ImportZone(Preferences p)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Obronex");
            var modern = Path.Combine(dir, "ArcheAgeDpsTest", "zone.json");
            string? text = File.Exists(modern) ? File.ReadAllText(modern) : null;
            if (text is null)
            {
                var visual = Path.Combine(dir, "ArcheAgeVisualTest");
                // Picks the lecture-*.jsonl file that sorts last by name and reads only its first
                // line.
                var log = Directory.Exists(visual)
                    ? Directory.GetFiles(visual, "lecture-*.jsonl").Order().LastOrDefault() : null;
                if (log is not null) text = File.ReadLines(log).First();
            }
            if (text is null) return;
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Accepts either a bare rectangle object or one nested under an "area" property.
            if (root.TryGetProperty("area", out var area)) root = area;
            p.SetZone(new(root.GetProperty("X").GetInt32(), root.GetProperty("Y").GetInt32(),
                          root.GetProperty("Width").GetInt32(), root.GetProperty("Height").GetInt32()));
        }
        catch { }
    }

    /// <summary>
    /// Normalizes the caller's instance in place, so the caller also sees the corrected values.
    /// </summary>
    internal static void Save(Preferences p)
    { p.Normalize(); Write("settings.json", p); }

    internal static void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, name);
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        // Writing to the .tmp file first and then moving it over the target means a failure while
        // serializing or writing leaves the previous file untouched.
        File.Move(temp, file, true);
    }
}

// ---- Historique ----------------------------------------------------------
// Un combat = un horodatage + la liste des coups. Les totaux et les DPS sont
// toujours recalculés : aucune donnée dérivée ne peut diverger des coups.
internal record DamageHit(double At, int Value, bool Critical, int Samples, float Confidence);

/// <summary>
/// Seconds is the fight length in seconds, while each hit's At is in milliseconds, as the division
/// in ActiveSeconds shows.
/// </summary>
internal record Fight(
    string Id,
    string Character,
    DateTimeOffset Started,
    double Seconds,
    List<DamageHit> Hits,
    int Rejected,
    int Frames,
    string Reason)
{
    public long Total => Hits.Sum(h => (long)h.Value);
    /// <summary>
    /// Counts from the first hit to the end of the fight, with a floor of one second: Seconds 20
    /// with a first hit at 5000 ms gives 15; a first hit at 19500 ms gives 0.5, raised to 1.
    /// </summary>
    public double ActiveSeconds =>
        Hits.Count == 0 ? 0 : Math.Max(1, Seconds - Hits.Min(h => h.At) / 1000.0);
    /// <summary>
    /// With Total 3000 over 15 active seconds this yields 200; a fight with no hits reports 0
    /// instead of dividing by zero.
    /// </summary>
    public double Dps => ActiveSeconds == 0 ? 0 : Total / ActiveSeconds;
    public int Criticals => Hits.Count(h => h.Critical);
}

internal static partial class Store
{
    /// <summary>
    /// A missing or malformed history.json, or a null document, yields an empty list; a longer list
    /// keeps its first 30 fights.
    /// </summary>
    internal static List<Fight> LoadHistory()
    {
        try
        {
            return JsonSerializer.Deserialize<List<Fight>>(
                File.ReadAllText(Path.Combine(Folder, "history.json"))) is { } h
                ? h.Take(30).ToList() : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Applies the same 30-fight cap as LoadHistory, so the file never grows past it.
    /// </summary>
    internal static void SaveHistory(List<Fight> list) =>
        Write("history.json", list.Take(30).ToList());
}
