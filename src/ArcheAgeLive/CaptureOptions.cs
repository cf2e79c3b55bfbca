/*
 * Immutable capture settings; Automatic defaults to false and IdleSeconds to 30.
 */
using System.Drawing;

namespace ArcheAgeLive;

record CaptureOptions(Rectangle Zone, int Duration, int Interval, bool Diagnostic, string Character, bool Automatic = false, int IdleSeconds = 30);
