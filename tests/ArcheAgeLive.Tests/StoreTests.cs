/*
 * Checks Store persistence inside the temporary data folder: importing an older zone file, saving
 * and reloading preferences, recovering from a corrupted settings file, clamping values with
 * Normalize, trimming history to 30 fights, and fight totals computed from hits.
 */
using Xunit;

namespace ArcheAgeLive.Tests;

// Store.Folder is in the temporary data folder that Setup points LocalApplicationData at.
public class StoreTests
{
    static readonly string Data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    [Fact]
    public void SettingsAreImportedKeptAndRecovered()
    {
        // An older zone.json under this folder is imported into the preferences' Zone on Load.
        Directory.CreateDirectory(Path.Combine(Data, "Obronex", "ArcheAgeDpsTest"));
        File.WriteAllText(Path.Combine(Data, "Obronex", "ArcheAgeDpsTest", "zone.json"), """{"X":10,"Y":20,"Width":300,"Height":200}""");
        var first = Store.Load();
        Assert.Equal(new System.Drawing.Rectangle(10, 20, 300, 200), first.Zone);

        first.BackgroundOpacity = .5; first.Character = "Aeris"; first.IntervalMs = 100; first.Locked = true;
        Store.Save(first);
        var again = Store.Load();
        // ZoneWidth of 300 comes from the imported zone and survives the save.
        Assert.Equal((.5, "Aeris", 100, true, 300), (again.BackgroundOpacity, again.Character, again.IntervalMs, again.Locked, again.ZoneWidth));

        var file = Path.Combine(Store.Folder, "settings.json");
        // A corrupted settings file loads as defaults, sets Warning, and is moved aside unchanged
        // as settings.json.invalid-*.
        File.WriteAllText(file, "{ illisible");
        var recovered = Store.Load();
        Assert.Equal(("Mon personnage", .82), (recovered.Character, recovered.BackgroundOpacity));
        Assert.NotEmpty(Store.Warning);
        Assert.Equal("{ illisible", File.ReadAllText(Assert.Single(Directory.GetFiles(Store.Folder, "settings.json.invalid-*"))));
    }

    [Fact]
    public void NormalizeRepairsValuesNoSettingOffers()
    {
        // Out-of-range values are clamped: opacity 5 to 1.0, scale .1 to .75, duration 45 to 30,
        // interval 75 to 50, and a blank name to the default.
        var p = new Preferences { BackgroundOpacity = 5, Scale = .1, Duration = 45, IntervalMs = 75, Character = "   " };
        p.Normalize();
        Assert.Equal((1.0, .75, 30, 50, "Mon personnage"), (p.BackgroundOpacity, p.Scale, p.Duration, p.IntervalMs, p.Character));
        // NaN opacity falls back to .82, scale 2 is capped at 1.5, valid duration and interval
        // stay, and the name is trimmed and cut to 40 characters.
        p = new Preferences { BackgroundOpacity = double.NaN, Scale = 2, Duration = 60, IntervalMs = 150, Character = " " + new string('a', 50) };
        p.Normalize();
        Assert.Equal((.82, 1.5, 60, 150, new string('a', 40)), (p.BackgroundOpacity, p.Scale, p.Duration, p.IntervalMs, p.Character));
    }

    /// <summary>
    /// A hit with 3 samples and confidence .9.
    /// </summary>
    static DamageHit Hit(double at, int value, bool critical = false) => new(at, value, critical, 3, .9f);

    [Fact]
    public void HistoryKeepsTheThirtyNewestFights()
    {
        // Thirty-five fights, newest first, fight i holding one hit of i + 1.
        var fights = Enumerable.Range(0, 35).Select(i => new Fight($"combat-{i}", "Aeris", DateTimeOffset.Now.AddMinutes(-i), 4, [Hit(0, i + 1)], 0, 10, "Arrêt manuel")).ToList();
        Store.SaveHistory(fights);
        var kept = Store.LoadHistory();
        Assert.Equal(fights.Take(30).Select(f => (f.Id, f.Total)), kept.Select(f => (f.Id, f.Total)));
        // SaveHistory writes only the 30 newest, so combat-30 onward never reach the file.
        Assert.DoesNotContain("combat-30", File.ReadAllText(Path.Combine(Store.Folder, "history.json")));
        // Written directly, all 35 reach the file, yet LoadHistory still returns 30.
        Store.Write("history.json", fights);
        Assert.Equal(30, Store.LoadHistory().Count);
    }

    [Fact]
    public void FightTotalsAreComputedFromItsHits()
    {
        List<DamageHit> hits = [Hit(0, 100, true), Hit(1000, 200), Hit(3000, 300, true)];
        var fight = new Fight("combat", "Aeris", DateTimeOffset.Now, 4, hits, 0, 10, "");
        // Hits of 100, 200 and 300 total 600 at 150 DPS, two of them critical.
        Assert.Equal((600L, 150.0, 2), (fight.Total, fight.Dps, fight.Criticals));
        // A single 300 hit gives 300 DPS, ReadingState computes the same DPS as Fight, and no hits
        // give 0.
        Assert.Equal(300, (fight with { Hits = [Hit(3500, 300)] }).Dps);
        Assert.Equal((150, 300), (new ReadingState(4, hits, 0, 10, "").Dps, new ReadingState(4, [Hit(3500, 300)], 0, 10, "").Dps));
        Assert.Equal(0, (fight with { Hits = [] }).Dps);
    }
}
