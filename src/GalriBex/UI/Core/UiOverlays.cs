/*
 * Appends overlay elements to a screen's overlay list from the current snapshot. Compose checks
 * each visibility flag in a fixed order and calls one builder per visible overlay. Each builder
 * adds a group of elements with fixed ids, positions and sizes. Several overlays can be present at
 * once, for example the capture meter together with the down countdown. Because the ids and order
 * are fixed, the same set of visible overlays yields the same element list shape from one snapshot
 * to the next.
 */
namespace GalriBex.UI.Core;

using System.Globalization;

/// <summary>
/// Declares the in-world overlays — capture progress, the down countdown, the runtime
/// notice, match over and the VR cursor — on a UiScreen's overlay layer. The positions
/// authored here are the single source of truth for where each overlay sits.
/// </summary>
public static class UiOverlays
{
  private static UiVector2 V(float x, float y)
  {
    return new UiVector2(x, y);
  }

  public static void Compose(UiScreen screen, UiSnapshot state)
  {
    UiOverlaySnapshot overlay = state.Overlays;

    // These checks run in a fixed order, which sets the order in which elements are appended.
    // UiLiveLayout.CanRefresh compares lists index by index, so showing or hiding any overlay
    // changes the list and forces a rebuild.
    if (overlay.CaptureVisible) ComposeCapture(screen, overlay);
    if (state.Medical.DownTimerActive) ComposeDownTimer(screen, state);
    // A visible notice with blank text is skipped, so no empty card appears.
    if (overlay.RuntimeNoticeVisible && !string.IsNullOrWhiteSpace(overlay.RuntimeNotice))
      ComposeRuntimeNotice(screen, overlay);
    if (overlay.GameOverVisible) ComposeGameOver(screen, state, overlay);
    if (overlay.VrCursorVisible) ComposeCursor(screen, overlay);
  }

  /// <summary>Capture meter: a centered track with progress fill and a percent readout.</summary>
  private static void ComposeCapture(UiScreen screen, UiOverlaySnapshot overlay)
  {
    // Clamps the value to 0..100 before it feeds both the bar fraction and the readout. For
    // example, 130 becomes 100 and -5 becomes 0.
    int percent = overlay.CapturePercent < 0 ? 0
      : overlay.CapturePercent > 100 ? 100 : overlay.CapturePercent;
    screen.Overlays.Add(new UiPanel
    {
      Id = "CaptureBackdrop",
      Position = V(0, 250),
      Size = V(420, 78),
      Color = UiTheme.PanelDark,
      Alpha = 0.86f
    });
    screen.Overlays.Add(new UiText
    {
      Id = "CaptureText",
      Position = V(0, 268),
      Size = V(392, 30),
      FontSize = 16,
      Alignment = UiAlignment.Center,
      Text = "<b>" + overlay.CaptureVerb.ToUpperInvariant() + "  •  " + overlay.CaptureLabel.ToUpperInvariant() + "</b>",
      Color = UiTheme.Orange
    });
    // The track and the progress bar share position and size, and the track is added first.
    screen.Overlays.Add(new UiRectangle
    {
      Id = "CaptureTrack",
      Position = V(0, 236),
      Size = V(360, 10),
      Color = new UiColor(0f, 0f, 0f, 1f),
      Alpha = 0.50f,
      Sharp = true
    });
    screen.Overlays.Add(new UiProgressBar
    {
      Id = "CaptureProgress",
      Position = V(0, 236),
      Size = V(360, 10),
      Value01 = percent / 100f,
      FillColor = percent >= 100 ? UiTheme.HealthGood : UiTheme.Orange
    });
    screen.Overlays.Add(new UiText
    {
      Id = "CapturePercent",
      Position = V(0, 218),
      Size = V(392, 22),
      FontSize = 11,
      Alignment = UiAlignment.Center,
      Text = percent.ToString(CultureInfo.InvariantCulture) + "%",
      Color = UiTheme.TextDim
    });
  }

  /// <summary>
  /// "You are down" countdown: the condition, the remaining time, and the synced prompt
  /// with optional detail.
  /// </summary>
  private static void ComposeDownTimer(UiScreen screen, UiSnapshot state)
  {
    UiMedicalSnapshot medical = state.Medical;
    // Negative remaining time is shown as zero.
    float seconds = medical.DownSecondsRemaining < 0f ? 0f : medical.DownSecondsRemaining;
    // Five seconds or less is critical, up to 20 seconds is a warning, and above that is orange.
    // For example, 12.5 seconds shows as a warning.
    UiColor accent = seconds <= 5f ? UiTheme.HealthCrit : seconds <= 20f ? UiTheme.HealthWarn : UiTheme.Orange;

    screen.Overlays.Add(new UiPanel
    {
      Id = "DownBackdrop",
      Position = V(0, 0),
      Size = V(620, 780),
      Color = UiTheme.PanelDark,
      Alpha = 0.55f
    });
    screen.Overlays.Add(new UiRectangle
    {
      Id = "DownAccent",
      Position = V(0, 60),
      Size = V(460, 6),
      Color = accent,
      Alpha = 0.95f,
      Sharp = true
    });
    screen.Overlays.Add(new UiText
    {
      Id = "DownState",
      Position = V(0, 130),
      Size = V(520, 44),
      FontSize = 26,
      Alignment = UiAlignment.Center,
      Text = "<b>" + medical.State.ToString().ToUpperInvariant() + "</b>",
      Color = accent
    });
    screen.Overlays.Add(new UiText
    {
      Id = "DownTimer",
      Position = V(0, 6),
      Size = V(520, 76),
      FontSize = 54,
      Alignment = UiAlignment.Center,
      Text = FormatCountdown(seconds),
      Color = UiTheme.TextWhite
    });
    screen.Overlays.Add(new UiText
    {
      Id = "DownPrompt",
      Position = V(0, -64),
      Size = V(520, 32),
      FontSize = 15,
      Alignment = UiAlignment.Center,
      Text = medical.DownPrompt,
      Color = UiTheme.TextDim
    });
    // The detail line is added only when detail text is present, so the number of elements varies.
    if (!string.IsNullOrWhiteSpace(medical.DownDetail))
    {
      screen.Overlays.Add(new UiText
      {
        Id = "DownDetail",
        Position = V(0, -102),
        Size = V(520, 30),
        FontSize = 12,
        Alignment = UiAlignment.Center,
        Text = medical.DownDetail,
        Color = UiTheme.TextDim
      });
    }
  }

  /// <summary>Runtime notice (e.g. no license): a left orange rail over a dark card.</summary>
  private static void ComposeRuntimeNotice(UiScreen screen, UiOverlaySnapshot overlay)
  {
    screen.Overlays.Add(new UiPanel
    {
      Id = "NoticeBackdrop",
      Position = V(0, -250),
      Size = V(540, 64),
      Color = UiTheme.PanelDark,
      Alpha = 0.90f
    });
    screen.Overlays.Add(new UiRectangle
    {
      Id = "NoticeRail",
      Position = V(-266, -250),
      Size = V(4, 48),
      Color = UiTheme.Orange,
      Alpha = 0.96f
    });
    screen.Overlays.Add(new UiText
    {
      Id = "NoticeText",
      Position = V(8, -250),
      Size = V(500, 52),
      FontSize = 13,
      Alignment = UiAlignment.Left,
      Text = overlay.RuntimeNotice,
      Color = UiTheme.TextWhite
    });
  }

  /// <summary>Match over overlay: backdrop, winner flag chip, and the message.</summary>
  private static void ComposeGameOver(UiScreen screen, UiSnapshot state, UiOverlaySnapshot overlay)
  {
    // The winner lookup may return null. Each use below then falls back to orange, empty flag
    // fields, or a generic headline.
    UiTeamSnapshot winner = state.Team(overlay.GameOverWinner);
    UiColor teamColor = winner != null ? winner.Color : UiTheme.Orange;
    // An explicit headline wins. Otherwise the text is the winner's display name plus WINS, or
    // MATCH OVER when there is no winner.
    string headline = !string.IsNullOrWhiteSpace(overlay.GameOverHeadline)
      ? overlay.GameOverHeadline
      : winner != null ? winner.DisplayName.ToUpperInvariant() + " WINS" : "MATCH OVER";

    screen.Overlays.Add(new UiPanel
    {
      Id = "GameOverBackdrop",
      Position = V(0, 0),
      Size = V(620, 780),
      Color = UiTheme.PanelDark,
      Alpha = 0.88f
    });
    screen.Overlays.Add(new UiFlagChip
    {
      Id = "GameOverFlag",
      Position = V(0, 120),
      Size = V(180, 120),
      FlagCode = winner != null ? winner.FlagCode : "",
      Tag = winner != null ? winner.Tag : "",
      Color = teamColor
    });
    screen.Overlays.Add(new UiText
    {
      Id = "GameOverText",
      Position = V(0, 10),
      Size = V(540, 60),
      FontSize = 32,
      Alignment = UiAlignment.Center,
      Text = "<b>" + headline + "</b>",
      Color = teamColor
    });
    if (!string.IsNullOrWhiteSpace(overlay.GameOverDetail))
    {
      screen.Overlays.Add(new UiText
      {
        Id = "GameOverDetail",
        Position = V(0, -46),
        Size = V(540, 40),
        FontSize = 14,
        Alignment = UiAlignment.Center,
        Text = overlay.GameOverDetail,
        Color = UiTheme.TextDim
      });
    }
  }

  /// <summary>VR stick-cursor crosshair: an outer orange ring with a bright orange center dot.</summary>
  private static void ComposeCursor(UiScreen screen, UiOverlaySnapshot overlay)
  {
    // The ring and the dot share the cursor position, and the dot is added after the ring.
    screen.Overlays.Add(new UiRectangle
    {
      Id = "VrCursorRing",
      Position = overlay.VrCursorPosition,
      Size = V(26, 26),
      Color = UiTheme.Orange,
      Alpha = 0.35f
    });
    screen.Overlays.Add(new UiRectangle
    {
      Id = "VrCursorDot",
      Position = overlay.VrCursorPosition,
      Size = V(8, 8),
      Color = UiTheme.Orange,
      Alpha = 1f
    });
  }

  /// <summary>Invariant-culture M:SS countdown text.</summary>
  public static string FormatCountdown(float seconds)
  {
    // Negative input shows as 0.
    if (seconds < 0f) seconds = 0f;
    // The fraction is truncated and minutes are dropped below one minute. For example, 59.9 gives
    // "59", 75.4 gives "1:15", and 600 gives "10:00".
    int total = (int)seconds;
    int minutes = total / 60;
    int rem = total % 60;
    if (minutes <= 0) return rem.ToString(CultureInfo.InvariantCulture);
    return minutes.ToString(CultureInfo.InvariantCulture) + ":" + rem.ToString("00", CultureInfo.InvariantCulture);
  }
}
