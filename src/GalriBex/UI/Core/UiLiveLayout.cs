/*
 * Compares two element trees position by position and reports whether the newer one can be applied
 * as an in-place update. The check recurses into children, so one mismatch anywhere in the tree
 * forces a rebuild. Fields not compared here are free to differ, such as a text element's Text or
 * a button's content.
 */
namespace GalriBex.UI.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Decides whether <see cref="UiModel.Refresh"/> may be used instead of a full render
/// rebuild. The contract is deliberately strict: only spec *content* may differ. If the
/// kind, id, order, visibility, geometry (position or size) or any child list differ, the
/// caller must fall back to a clean rebuild. Keeping this in Core makes the contract
/// testable without standing up the display framework.
/// </summary>
public static class UiLiveLayout
{
    public static bool CanRefresh(IReadOnlyList<UiElement> before, IReadOnlyList<UiElement> after)
    {
        // A different count means an element was added or removed, which an index-by-index refresh
        // cannot represent.
        if (before.Count != after.Count) return false;
        for (int index = 0; index < before.Count; index++)
        {
            UiElement a = before[index];
            UiElement b = after[index];
            // Elements are paired by index, so a reordering shows up here as an Id or Kind
            // mismatch.
            if (a.Kind != b.Kind || a.Id != b.Id || a.Visible != b.Visible) return false;
            if (!a.Position.Equals(b.Position) || !a.Size.Equals(b.Size)) return false;
            // Children are checked before the type-specific fields, so nested trees must match in
            // shape as well.
            if (!CanRefresh(a.Children, b.Children)) return false;

            // For text and buttons only style fields are compared, so their content can change
            // through a refresh.
            if (a is UiText textA && b is UiText textB)
            {
                if (textA.FontSize != textB.FontSize || textA.Alignment != textB.Alignment ||
                    textA.RichText != textB.RichText)
                    return false;
            }
            else if (a is UiButton buttonA && b is UiButton buttonB)
            {
                if (buttonA.FontSize != buttonB.FontSize || buttonA.Alignment != buttonB.Alignment ||
                    buttonA.Transparent != buttonB.Transparent || buttonA.Outlined != buttonB.Outlined)
                    return false;
            }
            else
            {
                // These are separate ifs rather than else-ifs. An element matching more than one
                // of these types must pass each check.
                if (a is UiDivider dividerA && b is UiDivider dividerB)
                {
                    if (!dividerA.Color.Equals(dividerB.Color) || dividerA.Alpha != dividerB.Alpha)
                        return false;
                }
                if (a is UiRectangle rectangleA && b is UiRectangle rectangleB)
                {
                    if (!rectangleA.Color.Equals(rectangleB.Color) || rectangleA.Alpha != rectangleB.Alpha ||
                        rectangleA.Rotation != rectangleB.Rotation) return false;
                }
                if (a is UiPanel panelA && b is UiPanel panelB)
                {
                    if (!panelA.Color.Equals(panelB.Color) || panelA.Alpha != panelB.Alpha)
                        return false;
                }
                if (a is UiFlagChip chipA && b is UiFlagChip chipB)
                {
                    if (chipA.FlagCode != chipB.FlagCode || chipA.Tag != chipB.Tag || !chipA.Color.Equals(chipB.Color))
                        return false;
                }
                if (a is UiToggle toggleA && b is UiToggle toggleB)
                {
                    // Unlike text and buttons, a toggle's state and label must match exactly, so
                    // flipping a toggle forces a rebuild.
                    if (toggleA.On != toggleB.On || toggleA.Text != toggleB.Text) return false;
                }
                if (a is UiProgressBar progressA && b is UiProgressBar progressB)
                {
                    // The fill fraction is compared exactly, so any change in progress forces a
                    // rebuild rather than a refresh.
                    if (progressA.Value01 != progressB.Value01 || !progressA.FillColor.Equals(progressB.FillColor) ||
                        !progressA.TrackColor.Equals(progressB.TrackColor) || progressA.TrackAlpha != progressB.TrackAlpha)
                        return false;
                }
                if (a is UiIconElement iconA && b is UiIconElement iconB)
                {
                    if (iconA.Icon != iconB.Icon || !iconA.Color.Equals(iconB.Color)) return false;
                }
            }
        }
        return true;
    }
}
