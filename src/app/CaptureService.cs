using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace ArcheAgeLive;

/// <summary>
/// Captures a screen zone and reads damage digits on one background task. Automatic mode runs one
/// fight per Run in a loop.
/// </summary>
sealed class CaptureService : IDisposable
{
    #nullable enable
    CancellationTokenSource? cancellation;
    Task? worker;
    Tesseract.TesseractEngine? engine;
    readonly object boundsGate = new();
    Rectangle[] excluded = Array.Empty<Rectangle>();
    public volatile bool Paused;
    readonly CapturePauseGate pauseGate = new();
    public bool Running => worker is { IsCompleted: false };
    /// <summary>
    /// Each set stamps the time, and setting false clears it, so a menu stays open only while it
    /// keeps being reported.
    /// </summary>
    public bool CharacterMenuOpen { get => pauseGate.MenuOpen(Environment.TickCount64); set => pauseGate.ObserveMenu(value, Environment.TickCount64); }
    /// <summary>
    /// Returns a copy, so callers cannot alter the array the worker masks with.
    /// </summary>
    public Rectangle[] ExcludedBounds { get { lock (boundsGate) return [.. excluded]; } }
    public bool DiagnosticOnce { get; set; }
    public string CharacterName = "Mon personnage";

    public event Action<ReadingState>? Updated;
    public event Action<Fight>? Finished;
    public event Action<string>? Failed;

    /// <summary>
    /// Stores the caller's array itself. The worker takes the reference under the same lock once
    /// per frame.
    /// </summary>
    public void SetExcluded(Rectangle[] bounds) { lock (boundsGate) excluded = bounds; }

    public bool Start(CaptureOptions options)
    {
        // Only one worker at a time. The previous source is disposed only after its worker has
        // completed.
        if (Running) return false;
        Paused = false;
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        worker = Task.Run(async () =>
        {
            try
            {
                do
                {
                    // DiagnosticOnce is cleared only by a run that produced hits, so a one-shot
                    // diagnostic carries over empty sessions.
                    if (await Run(options with { Diagnostic = options.Diagnostic || DiagnosticOnce },
                        cancellation.Token))
                        DiagnosticOnce = false;
                } while (options.Automatic && !cancellation.IsCancellationRequested);
            }
            catch (Exception ex) { Failed?.Invoke(ex.Message); }
        });
        return true;
    }

    public void Stop() => cancellation?.Cancel();

    public async Task WaitForStop() { if (worker is not null) await worker; }

    /// <summary>
    /// Returns whether the session recorded any hit.
    /// </summary>
    async Task<bool> Run(CaptureOptions o, CancellationToken token)
    {
        var fightCharacter = o.Character;
        var identityFrozen = false;
        var started = DateTimeOffset.Now;
        var id = "combat-" + started.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff");
        var tracker = new HitTracker();
        var clock = new Stopwatch();
        int frames = 0, written = 0, rejected = 0;
        long bytes = 0;
        var reason = "Arrêt manuel";
        var automatic = new AutomaticFightClock();
        var failed = false;
        var sessionHadContent = false;
        var lastIdleCleanup = 0.0;
        int diagnosticFrames = 0;
        var ring = new Queue<(double stamp, byte[] data, Digits.Reading[] values, int ms)>();
        var rate = new Stopwatch();
        rate.Start();
        var phase = "";
        var logs = Path.Combine(Store.Folder, "Combats");
        Directory.CreateDirectory(logs);
        // CreateNew throws if a log with this millisecond id already exists. FileShare.Read lets
        // the log be read while it is written.
        using var log = new StreamWriter(
                new FileStream(Path.Combine(logs, id + ".jsonl"), FileMode.CreateNew, FileAccess.Write,
                    FileShare.Read))
            { AutoFlush = true };
        // Automatic mode or a zero duration means no time limit.
        double Limit() => o.Automatic || o.Duration == 0 ? double.MaxValue : o.Duration;
        double Elapsed() => o.Automatic ? automatic.Seconds(clock.Elapsed.TotalMilliseconds)
            : Math.Min(clock.Elapsed.TotalSeconds, Limit());

        void Emit(string message, int ms = 0, bool force = false)
        {
            // Limits UI updates to one per 50 ms unless forced.
            if (!force && rate.ElapsedMilliseconds < 50) return;
            rate.Restart();
            var hits = tracker.VisibleHits().ToArray();
            // In automatic mode, times are rebased to the earliest hit, so that hit shows at 0.
            double first = o.Automatic
                ? hits.Length == 0 ? automatic.First ?? 0 : Math.Min(automatic.First ?? hits[0].At, hits.Min(h => h.At))
                : 0;
            double seconds = o.Automatic
                ? hits.Length == 0 ? Elapsed() : Math.Max(0, (clock.Elapsed.TotalMilliseconds - first) / 1000)
                : Elapsed();
            Updated?.Invoke(new ReadingState(seconds,
                hits.Select(h => new DamageHit(Math.Max(0, h.At - first), h.Value, h.Critical, h.Samples,
                    h.Confidence)).ToList(),
                tracker.Uncertain, frames, message, ms, fightCharacter));
        }

        void Log(object value)
        {
            log.WriteLine(System.Text.Json.JsonSerializer.Serialize(value));
        }

        string? Image(double stamp, byte[] data)
        {
            // Images stop being saved once 32 MiB have been written for this fight.
            if (bytes + data.Length > 32 * 1024 * 1024) return null;
            var folder = Path.Combine(logs, id + "-images");
            Directory.CreateDirectory(folder);
            var name = $"{stamp:000000}.jpg";
            File.WriteAllBytes(Path.Combine(folder, name), data);
            bytes += data.Length;
            return name;
        }

        void Frame(double stamp, Digits.Reading[] values, int ms, string? imageName)
        {
            Log(new
            {
                kind = "frame",
                stamp,
                digitsMs = ms,
                image = imageName,
                values = values.Select(r => new
                {
                    value = r.Value,
                    confidence = r.Confidence,
                    color = r.Color,
                    box = new { x = r.Box.X, y = r.Box.Y, width = r.Box.Width, height = r.Box.Height }
                })
            });
        }

        try
        {
            Emit(o.Automatic ? "Détection automatique · en attente de dégâts" : "Préparation du lecteur…",
                force: true);
            // The engine is created once and reused by later runs.
            engine ??= new Tesseract.TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng",
                Tesseract.EngineMode.LstmOnly);
            engine.SetVariable("tessedit_char_whitelist", "0123456789");
            Log(new
            {
                kind = "start", version = "0.1.0-beta.10", mode = "screen-experimental", zone = o.Zone,
                duration = o.Duration, interval = o.Interval, diagnostic = o.Diagnostic,
                character = o.Character, automatic = o.Automatic, idleSeconds = o.IdleSeconds
            });
            while (!token.IsCancellationRequested)
            {
                var menu = CharacterMenuOpen;
                // Manual pause takes priority over the character menu, which takes priority over
                // the game being in the background.
                var state = Paused ? "manual_pause" :
                    menu ? "character_menu" : !Native.GameForeground() ? "outside_game" : "reading";
                if (state != phase)
                {
                    phase = state;
                    Log(new { kind = "capture_state", state = phase, utc = DateTimeOffset.UtcNow, monotonicMs = clock.Elapsed.TotalMilliseconds });
                }
                if (state != "reading")
                {
                    // Stopping the stopwatch keeps paused time out of hit stamps and the duration
                    // limit.
                    clock.Stop();
                    Emit(Paused ? "En pause · reprendre pour continuer" :
                        menu ? "Personnage ouvert · lecture des dégâts suspendue" :
                        "En attente d’ArcheAge au premier plan");
                    await Task.Delay(100, token);
                    continue;
                }
                Rectangle[] masked;
                lock (boundsGate) masked = excluded;
                clock.Start();
                double elapsedMilliseconds = clock.Elapsed.TotalMilliseconds;
                // Reading continues 0.7 s past the limit so hits already on screen can still be
                // confirmed. Observe is told whether the frame lies within the limit.
                if (elapsedMilliseconds >= (Limit() + .7) * 1000) { reason = "Durée atteinte"; break; }
                var digits = Stopwatch.StartNew();
                using var image = new Bitmap(o.Zone.Width, o.Zone.Height);
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.CopyFromScreen(o.Zone.Location, Point.Empty, o.Zone.Size, CopyPixelOperation.SourceCopy);
                    foreach (var bounds in masked)
                    {
                        // Masks are clipped to the zone and moved into zone coordinates. For
                        // example, bounds at (110,60) with the zone at (100,50) fill from (10,10).
                        var mask = Rectangle.Intersect(bounds, o.Zone);
                        if (!mask.IsEmpty)
                        {
                            mask.Offset(-o.Zone.X, -o.Zone.Y);
                            graphics.FillRectangle(Brushes.Black, mask);
                        }
                    }
                }
                var values = Digits.Read(image, engine).ToArray();
                frames++;
                // Any value of 10 or more takes the current character name, until the first hit
                // freezes it.
                if (!identityFrozen && values.Any(r => r.Value >= 10))
                    fightCharacter = CharacterName;
                tracker.Observe(elapsedMilliseconds, values, elapsedMilliseconds < Limit() * 1000);
                if (tracker.Hits.Count > 0) identityFrozen = true;
                if (o.Automatic && tracker.Hits.Count > 0)
                {
                    automatic.Record(tracker.Hits.Select(h => h.At));
                    if (automatic.ShouldFinish(elapsedMilliseconds, o.IdleSeconds, tracker.PendingActivity))
                    {
                        reason = $"Combat terminé · {o.IdleSeconds}s sans dégâts";
                        break;
                    }
                }
                string? imageName = null;
                // candidate is true in automatic mode until the first hit is recorded.
                var candidate = o.Automatic && automatic.First == null;
                int digitsMilliseconds = (int)digits.ElapsedMilliseconds;
                if (o.Diagnostic)
                {
                    // Before a fight starts, only the last five even frames are kept in memory, so
                    // idle frames are not written but the lead-up is.
                    if (candidate)
                    {
                        if (frames % 2 == 0)
                        {
                            using var memory = new MemoryStream();
                            image.Save(memory, System.Drawing.Imaging.ImageFormat.Jpeg);
                            ring.Enqueue((elapsedMilliseconds, memory.ToArray(), values, digitsMilliseconds));
                            while (ring.Count > 5) ring.Dequeue();
                        }
                    }
                    else if (diagnosticFrames < 1200)
                    {
                        // Buffered lead-up frames are written first, keeping the log in time
                        // order.
                        while (ring.Count > 0)
                        {
                            var item = ring.Dequeue();
                            Frame(item.stamp, item.values, item.ms, Image(item.stamp, item.data));
                            diagnosticFrames++;
                        }
                        // An image is saved for every second frame while under the byte cap.
                        if (frames % 2 == 0 && bytes < 32L * 1024 * 1024)
                        {
                            using var memory = new MemoryStream();
                            image.Save(memory, System.Drawing.Imaging.ImageFormat.Jpeg);
                            imageName = Image(elapsedMilliseconds, memory.ToArray());
                        }
                        Frame(elapsedMilliseconds, values, digitsMilliseconds, imageName);
                        diagnosticFrames++;
                    }
                }

                // Every 60 s without a fight, the idle history is cleared and the write cursors
                // restart with it.
                if (o.Automatic && automatic.First == null
                    && elapsedMilliseconds - lastIdleCleanup >= 60000)
                {
                    tracker.ResetIdleHistory();
                    written = rejected = 0;
                    lastIdleCleanup = elapsedMilliseconds;
                }
                // The cursors make each hit and rejection be logged exactly once.
                while (written < tracker.Hits.Count)
                {
                    var h = tracker.Hits[written++];
                    Log(new
                    {
                        kind = "hit", at = h.At, value = h.Value, critical = h.Critical,
                        samples = h.Samples, confidence = h.Confidence, monotonicMs = clock.Elapsed.TotalMilliseconds
                    });
                }
                while (rejected < tracker.Rejections.Count)
                {
                    var r = tracker.Rejections[rejected++];
                    Log(new { kind = "rejected", at = r.At, span = r.Span, reason = r.Reason, votes = r.Votes });
                }
                if (frames % 20 == 0)
                    Log(new
                    {
                        kind = "performance", stamp = elapsedMilliseconds, digitsMs = digits.ElapsedMilliseconds,
                        ocrCalls = Digits.OcrCalls, cacheHits = Digits.CacheHits,
                        confirmedDigits = values.Count(r => r.Value >= 10)
                    });
                int readMilliseconds = (int)digits.ElapsedMilliseconds;
                Emit(o.Automatic && automatic.First == null ? "Détection automatique · en attente de dégâts" :
                    elapsedMilliseconds >= Limit() * 1000 ? "Confirmation des derniers coups…" :
                    "Combat détecté · lecture active", readMilliseconds);
                // Waits out the remainder of the interval after reading. A value of 10 or more
                // read with confidence .8 or higher uses the faster cadence.
                await Task.Delay(CaptureCadence.Delay(o.Interval, readMilliseconds,
                    values.Any(r => r.Value >= 10 && r.Confidence >= .8f)), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            failed = true;
            reason = "Lecture interrompue";
            Log(new { kind = "error", message = ex.Message });
            Failed?.Invoke(ex.Message);
        }
        finally
        {
            clock.Stop();
            // Flushes before the final logging, so hits still pending are written and counted in
            // the fight.
            tracker.Flush();
            while (written < tracker.Hits.Count)
            {
                var hit = tracker.Hits[written++];
                Log(new
                {
                    kind = "hit", at = hit.At, value = hit.Value, critical = hit.Critical,
                    samples = hit.Samples, confidence = hit.Confidence, monotonicMs = clock.Elapsed.TotalMilliseconds
                });
            }
            // Picks up hits confirmed by the flush, so First and Last cover them.
            if (o.Automatic && tracker.Hits.Count > 0)
                automatic.Record(tracker.Hits.Select(h => h.At));
            double first = o.Automatic ? automatic.First ?? 0 : 0;
            sessionHadContent = tracker.Hits.Count > 0;
            // In automatic mode the start is dated back from now to the first hit. For example,
            // clock 90000 ms and first 30000 give 60 s before now.
            var value = new Fight(id, fightCharacter, o.Automatic
                    ? DateTimeOffset.Now - TimeSpan.FromSeconds(Math.Max(0,
                        (clock.Elapsed.TotalMilliseconds - first) / 1000))
                    : started,
                o.Automatic ? automatic.CompleteSeconds : Elapsed(),
                tracker.Hits.Select(h => new DamageHit(Math.Max(0, h.At - first), h.Value, h.Critical, h.Samples,
                        h.Confidence))
                    .ToList(), tracker.Uncertain, frames,
                reason);
            Log(new
            {
                kind = "summary", duration = value.Seconds, total = value.Total, hits = value.Hits.Count,
                rejected = value.Rejected, frames, logBytes = bytes
            });
            Updated?.Invoke(new ReadingState(value.Seconds, value.Hits, value.Rejected, frames, reason, 0,
                value.Character));
            Finished?.Invoke(value);
        }
        // Cancelling after a failure keeps the automatic loop in Start from beginning another run.
        if (failed) cancellation?.Cancel();
        return sessionHadContent;
    }

    public void Dispose()
    {
        Stop();
        try { worker?.Wait(4000); } catch { }
        // The engine is disposed only if the worker ended within 4 s, so a read still in progress
        // keeps its engine.
        if (worker is null || worker.IsCompleted) engine?.Dispose();
        cancellation?.Dispose();
    }
}
