/*
 * Draws the dashboard map's markers for objectives, spawn points and players, and their labels,
 * look cones and legend. It also animates fading overlay surfaces. Each marker method converts a
 * world position with WorldToMap. If the point was pinned to the map edge, it draws a faint tick.
 * Otherwise it stacks circles, rectangles and text through CreateMapCircle, CreateMapRect and
 * CreateMapText. Those helpers take objects from two pools by advancing _activeMapImageMarkers and
 * _activeMapTextMarkers. The counters only increase here, so drawing a fresh frame from slot zero
 * depends on resetting them, and MapOccupiedLabelRects, before the first marker. Transient
 * surfaces are set up once with RegisterTransientSurface, given targets with
 * SetTransientSurfaceTarget, and moved toward those targets each frame by UpdateTransientSurfaces.
 */
using GalriBex.UI.Core;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Localization;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using System;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Unowned points use white and owned points use their team colour. Three concentric
        /// circles of 24, 20 and 14 units leave a coloured band (20 - 14) / 2 = 3 units wide
        /// between a dark outline and a dark centre that holds the code glyph.
        /// </summary>
        private static void CreateObjectiveMarker(MilsimPoint point)
        {
            Vector2 pos = WorldToMap(point.Position, out var clamped);
            Color colour = point.Owner == MilsimTeam.None
                ? DashboardTheme.TextWhite
                : point.Owner.TeamColor();
            // A clamped position sits on the map border, so only the 6-unit tick is drawn, with no
            // rings and no label.
            if (clamped)
            {
                CreateOffscreenTick($"MapObjectiveEdgeTick_{point.Id}", pos, colour);
                return;
            }

            CreateMapCircle($"MapObjectiveKeyline_{point.Id}", pos, 24f, DashboardTheme.PanelDark, 0.94f);
            CreateMapCircle($"MapObjectiveRing_{point.Id}", pos, 20f, colour, 0.98f);
            CreateMapCircle($"MapObjectiveCore_{point.Id}", pos, 14f, DashboardTheme.PanelDark, 1f);
            CreateMapText($"MapObjectiveGlyph_{point.Id}", pos, new Vector2(14f, 13f), 7f,
                ObjectiveCode(point.Name), colour);
            // preferAbove is true, so the label first tries the slot 22 units above the marker.
            // Spawn and player labels try below first.
            CreateMarkerLabel($"MapObjectiveLabel_{point.Id}", pos, ShortLabel(point.Name, 10), colour, clamped, true);
        }

        /// <summary>
        /// Colour precedence: a rally with enemies nearby or in the Disabled state is orange, then
        /// any spawn that cannot be selected is dim, then friendly is blue, otherwise red.
        /// </summary>
        private static void CreateSpawnMarker(MilsimRespawnPoint spawn)
        {
            Vector2 pos = WorldToMap(new Vector3(spawn.X, spawn.Y, spawn.Z), out var clamped);
            MilsimTeam localTeam = MilsimModule.GetLocalTeam();
            // A spawn counts as friendly when either team is None, so spawns are blue while the
            // local team is unknown.
            bool sameTeam = spawn.Team == MilsimTeam.None || localTeam == MilsimTeam.None ||
                            MilsimFactions.AreAllied(spawn.Team, localTeam);
            bool canSelect = MilsimModule.CanSelectRespawn(spawn, out _, true);
            bool selected = spawn.Id == MilsimModule.SelectedLocalSpawnId;
            Color colour = spawn.IsRally && (spawn.EnemiesNearby || spawn.RallyState == RallyDamageState.Disabled)
                ? DashboardTheme.Orange
                : !canSelect
                    ? DashboardTheme.TextDim
                : sameTeam
                    ? new Color(0.376f, 0.635f, 0.882f)
                    : new Color(0.843f, 0.396f, 0.396f);
            if (clamped)
            {
                CreateOffscreenTick($"MapSpawnEdge_{spawn.Id}", pos, colour);
                return;
            }

            // The selected spawn gets a 31x24 orange plate behind the 25x18 body, leaving a 3-unit
            // orange border.
            if (selected)
                CreateMapRect($"MapSpawnSelected_{spawn.Id}", pos, new Vector2(31f, 24f),
                    DashboardTheme.Orange, 0.98f, 0f);
            CreateMapRect($"MapSpawnBody_{spawn.Id}", pos, new Vector2(25f, 18f), DashboardTheme.PanelDark, 0.94f, 0f);
            CreateMapRect($"MapSpawnInset_{spawn.Id}", pos, new Vector2(21f, 14f), colour, 0.96f, 0f);
            CreateMapText($"MapSpawnGlyph_{spawn.Id}", pos, new Vector2(19f, 13f), 7f,
                spawn.IsRally ? "R" : "⌂", DashboardTheme.PanelDark);
            // Mathf.Max keeps the rally count from showing negative, so -1 remaining is shown as
            // "RALLY 0".
            CreateMarkerLabel($"MapSpawnLabel_{spawn.Id}", pos,
                spawn.IsRally
                    ? canSelect ? $"RALLY {Mathf.Max(0, spawn.RallySpawnsRemaining)}" : "RALLY UNAVAILABLE"
                    : canSelect
                        ? ShortLabel(MilsimModule.GetSpawnName(spawn), 12)
                        : "SPAWN UNAVAILABLE", colour, clamped);
        }

        /// <summary>
        /// Colour precedence: dead is dim, then incapacitated is critical, then the local player is
        /// orange, otherwise team colour.
        /// </summary>
        private static void CreatePlayerMarker(MapUnit unit)
        {
            Vector2 pos = WorldToMap(unit.Position, out var edgeClamped);
            Color colour = unit.IsDead
                ? DashboardTheme.TextDim
                : unit.IsIncapacitated
                    ? DashboardTheme.HealthCrit
                    : unit.IsLocal ? DashboardTheme.Orange : unit.Team.TeamColor();
            if (edgeClamped)
            {
                CreateOffscreenTick($"MapPlayerEdge_{unit.PlatformId}", pos, colour);
                return;
            }
            // Only living, standing players get a heading cone. Dead and downed players show a
            // skull or a cross instead.
            if (!unit.IsDead && !unit.IsIncapacitated)
                CreateLookCone(pos, unit.HeadingDegrees, colour);

            if (unit.IsDead)
            {
                CreateMapText($"MapDead_{unit.PlatformId}", pos, new Vector2(19f, 18f), 12f, "☠",
                    new Color(0.62f, 0.65f, 0.68f));
            }
            else if (unit.IsIncapacitated)
            {
                CreateWoundedCross($"MapWounded_{unit.PlatformId}", pos, 0.62f);
            }
            else
            {
                // The local player's square is 12 units and others are 10. The keyline is 4 units
                // larger, and a 45-degree rotation turns both into diamonds.
                float squareSize = unit.IsLocal ? 12f : 10f;
                CreateMapRect($"MapPlayerKeyline_{unit.PlatformId}", pos, new Vector2(squareSize + 4f, squareSize + 4f),
                    DashboardTheme.PanelDark, 0.94f, 45f);
                CreateMapRect($"MapPlayerBody_{unit.PlatformId}", pos, new Vector2(squareSize, squareSize), colour, 1f, 45f);
            }
            // The squad-leader bar sits 11 units above the centre, clear of the 10 to 16 unit
            // diamond.
            if (unit.IsSquadLeader && !unit.IsIncapacitated && !unit.IsDead)
                CreateMapRect($"MapPlayerSl_{unit.PlatformId}", pos + new Vector2(0f, 11f), new Vector2(11f, 3f),
                    DashboardTheme.TextWhite, 0.95f, 0f);
            // The local player never gets a label. Living players who are not squad leaders are
            // also left unlabelled, which keeps the map readable. edgeClamped is always false by
            // this point.
            if (unit.IsLocal) return;
            if (unit.IsDead)
                CreateMarkerLabel($"MapPlayerLabel_{unit.PlatformId}", pos, $"KIA {ShortLabel(unit.Name, 8)}", colour, edgeClamped);
            else if (unit.IsIncapacitated)
                CreateMarkerLabel($"MapPlayerLabel_{unit.PlatformId}", pos, $"DOWN {ShortLabel(unit.Name, 8)}", colour, edgeClamped);
            else if (unit.IsSquadLeader)
                CreateMarkerLabel($"MapPlayerLabel_{unit.PlatformId}", pos, $"SL {ShortLabel(unit.Name, 8)}", colour, edgeClamped);
        }

        /// <summary>
        /// A 6-unit circle at 0.38 alpha marks anything whose position was pinned to the map
        /// border.
        /// </summary>
        private static void CreateOffscreenTick(string name, Vector2 pos, Color colour)
        {
            CreateMapCircle(name, pos, 6f, colour, 0.38f);
        }

        /// <summary>
        /// Draws the faction flag texture when one exists. Otherwise it draws a team-coloured
        /// rectangle plus the faction tag, under suffixed names, which takes one image slot and one
        /// text slot.
        /// </summary>
        private static void CreateMapFlag(string name, Vector2 pos, Vector2 size, MilsimTeam team, float fallbackFont)
        {
            var flag = MilsimFlags.GetTexture(MilsimFactions.GetFlagCode(team));
            if (flag != null)
            {
                var image = AcquireMapImage(name);
                image.texture = flag;
                image.color = Color.white;
                image.raycastTarget = false;
                // Like every helper here, size and position are multiplied by _scale, so callers
                // work in unscaled map units.
                image.rectTransform.sizeDelta = size * _scale;
                image.rectTransform.anchoredPosition = pos * _scale;
                image.rectTransform.localRotation = Quaternion.identity;
                return;
            }

            CreateMapRect(name + "_Fallback", pos, size, team.TeamColor(), 0.98f, 0f);
            CreateMapText(name + "_Tag", pos, size, fallbackFont, MilsimFactions.GetTag(team), DashboardTheme.TextWhite);
        }

        /// <summary>
        /// Builds a code of up to three word initials, splitting on spaces, hyphens and underscores
        /// and keeping the original case. "Blue Force Alpha" gives "BFA" and "north_east" gives
        /// "ne". A blank name gives "TEAM".
        /// </summary>
        private static string GetMarkerOwnerCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "TEAM";
            string trimmed = name.Trim();
            string code = "";
            bool atWordStart = true;
            for (int i = 0; i < trimmed.Length && code.Length < 3; i++)
            {
                if (trimmed[i] == ' ' || trimmed[i] == '-' || trimmed[i] == '_')
                {
                    atWordStart = true;
                    continue;
                }
                if (atWordStart)
                    code += trimmed[i].ToString();
                atWordStart = false;
            }
            // One initial means a single word, so the first three characters are used instead:
            // "Rangers" gives "Ran", and "Al" stays "Al".
            if (code.Length > 1)
                return code;
            return trimmed.Length > 3 ? trimmed.Substring(0, 3) : trimmed;
        }

        /// <summary>
        /// Does nothing for clamped markers or blank labels. Width is estimated as 5.8 units per
        /// escaped character plus 12, kept within 34 to 128. "RALLY 3" gives 7 * 5.8 + 12 = 52.6,
        /// and "SL" rises to the 34 minimum.
        /// </summary>
        private static void CreateMarkerLabel(string name, Vector2 markerPos, string label, Color colour,
            bool clamped, bool preferAbove = false)
        {
            if (clamped || string.IsNullOrWhiteSpace(label))
                return;

            string safe = UiFormat.Literal(label);
            float width = Mathf.Clamp(safe.Length * 5.8f + 12f, 34f, 128f);
            Vector2 labelPos = ResolveMarkerLabelPosition(markerPos, width, 18f, preferAbove);
            Vector2 offset = labelPos - markerPos;
            // 3600 is 60 squared, so a leader line appears only when the label ends up more than
            // 60 units away. It is a 1-unit bar centred on the midpoint, as long as the offset and
            // rotated to its angle.
            if (offset.sqrMagnitude > 3600f)
            {
                CreateMapRect(name + "_Leader", (markerPos + labelPos) * 0.5f, new Vector2(offset.magnitude, 1f), colour,
                    0.28f, Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg);
            }
            // The text box is 4 units narrower than its plate. With ellipsis overflow, an
            // underestimated width truncates the text rather than spilling past the plate.
            CreateMapRect(name + "_Plate", labelPos, new Vector2(width, 18f), DashboardTheme.PanelDark, 0.78f, 0f);
            CreateMapText(name, labelPos, new Vector2(width - 4f, 17f), 9f, safe, colour);
        }

        /// <summary>
        /// Tries 12 fixed offsets in priority order. These are the preferred vertical side at 22,
        /// the opposite side, left and right at half width plus 18, four diagonals at 70% x and 55%
        /// y, then the same vertical and side slots farther out. The first candidate with no
        /// overlap against labels placed earlier wins. Every call adds exactly one rectangle to
        /// MapOccupiedLabelRects, so label order decides who gets the best spot.
        /// </summary>
        private static Vector2 ResolveMarkerLabelPosition(Vector2 markerPos, float width, float height,
            bool preferAbove)
        {
            float half = 256f;
            float clearance = 22f;
            float farClearance = 38f;
            // For a 52.6-wide label, the near side offset is 26.3 + 18 = 44.3 and the far one is
            // 60.3.
            float sideOffset = width * 0.5f + 18f;
            float farSideOffset = width * 0.5f + 34f;
            float preferY = preferAbove ? clearance : -clearance;
            float oppositeY = preferAbove ? -clearance : clearance;
            Span<Vector2> candidates = stackalloc Vector2[12]
            {
                new Vector2(0f, preferY),
                new Vector2(0f, oppositeY),
                new Vector2(sideOffset, 0f),
                new Vector2(-sideOffset, 0f),
                new Vector2(sideOffset * 0.7f, preferY * 0.55f),
                new Vector2(-sideOffset * 0.7f, preferY * 0.55f),
                new Vector2(sideOffset * 0.7f, oppositeY * 0.55f),
                new Vector2(-sideOffset * 0.7f, oppositeY * 0.55f),
                new Vector2(0f, preferAbove ? farClearance : -farClearance),
                new Vector2(0f, preferAbove ? -farClearance : farClearance),
                new Vector2(farSideOffset, 0f),
                new Vector2(-farSideOffset, 0f)
            };

            Vector2 best = Vector2.zero;
            Rect bestRect = default;
            float bestOverlap = float.MaxValue;
            for (int i = 0; i < candidates.Length; i++)
            {
                Vector2 candidate = markerPos + candidates[i];
                // Candidates are kept inside the 512-unit square with a 5-unit margin. For width
                // 52.6 the largest x is 256 - 26.3 - 5 = 224.7, so near an edge several candidates
                // can collapse onto the same spot.
                candidate.x = Mathf.Clamp(candidate.x, -half + width * 0.5f + 5f, half - width * 0.5f - 5f);
                candidate.y = Mathf.Clamp(candidate.y, -half + height * 0.5f + 5f, half - height * 0.5f - 5f);
                Rect rect = new Rect(candidate.x - width * 0.5f, candidate.y - height * 0.5f, width, height);
                float overlap = 0f;
                for (int j = 0; j < MapOccupiedLabelRects.Count; j++)
                    overlap += LabelOverlapArea(rect, MapOccupiedLabelRects[j]);
                if (overlap <= 0f)
                {
                    MapOccupiedLabelRects.Add(rect);
                    return candidate;
                }
                if (overlap < bestOverlap)
                {
                    bestOverlap = overlap;
                    best = candidate;
                    bestRect = rect;
                }
            }

            // The fallback search uses four rings at 60, 82, 104 and 126 units, each with 12
            // directions spaced pi/6 (30 degrees) apart.
            for (int ring = 0; ring < 4; ring++)
            {
                for (int i = 0; i < 12; i++)
                {
                    float angle = i * Mathf.PI / 6f;
                    float distance = 60f + ring * 22f;
                    Vector2 candidate = markerPos + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                    candidate.x = Mathf.Clamp(candidate.x, -half + width * 0.5f + 5f, half - width * 0.5f - 5f);
                    candidate.y = Mathf.Clamp(candidate.y, -half + height * 0.5f + 5f, half - height * 0.5f - 5f);
                    Rect rect = new Rect(candidate.x - width * 0.5f, candidate.y - height * 0.5f, width, height);
                    float overlap = 0f;
                    for (int j = 0; j < MapOccupiedLabelRects.Count; j++)
                        overlap += LabelOverlapArea(rect, MapOccupiedLabelRects[j]);
                    if (overlap <= 0f)
                    {
                        MapOccupiedLabelRects.Add(rect);
                        return candidate;
                    }
                    if (overlap < bestOverlap)
                    {
                        bestOverlap = overlap;
                        best = candidate;
                        bestRect = rect;
                    }
                }
            }
            // If nothing was free, the least-overlapping candidate is used, with ties kept by the
            // earliest one tried. Its rectangle is still recorded so later labels steer around it.
            MapOccupiedLabelRects.Add(bestRect);
            return best;
        }

        /// <summary>
        /// Intersection area of two rectangles. It is zero when they are separate or only share an
        /// edge. For (0,0,10,10) and (5,5,10,10), it is 5 * 5 = 25.
        /// </summary>
        private static float LabelOverlapArea(Rect a, Rect b)
        {
            float overlapX = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            if (overlapX <= 0f)
                return 0f;
            float overlapY = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            return overlapY <= 0f ? 0f : overlapX * overlapY;
        }

        /// <summary>
        /// The cone is named after the current image counter, so each cone gets its own slot name.
        /// The texture's wedge points up along +y. Rotating by -heading turns it clockwise, so a
        /// heading of 90 points right.
        /// </summary>
        private static void CreateLookCone(Vector2 pos, float headingDegrees, Color colour)
        {
            var cone = AcquireMapImage($"MapLookCone_{_activeMapImageMarkers}");
            cone.texture = GetMapConeTexture();
            cone.color = new Color(colour.r, colour.g, colour.b, 0.24f);
            cone.raycastTarget = false;
            cone.rectTransform.sizeDelta = new Vector2(40f, 40f) * _scale;
            cone.rectTransform.anchoredPosition = pos * _scale;
            cone.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -headingDegrees);
        }

        /// <summary>
        /// Puts an "N" in the top-right corner and a 509-wide strip near the bottom holding five
        /// swatches spaced 88 units apart around the centre.
        /// </summary>
        private static void CreateMapLegend()
        {
            float y = -235f;
            CreateText("MapNorth", new Vector2(236f, 244f), new Vector2(24f, 22f), 11f,
                TextAlignmentOptions.Center, "N", DashboardTheme.TextWhite);
            CreatePanel("MapLegendPlate", new Vector2(0f, y), new Vector2(509f, 22f), DashboardTheme.PanelDark, 0.62f);
            CreateLegendItem(-176f, y, DashboardTheme.Orange, "YOU");
            CreateLegendItem(-88f, y, DashboardTheme.HealthGood, "ALLY");
            CreateLegendItem(0f, y, DashboardTheme.HealthCrit, "DOWN", true);
            CreateLegendItem(88f, y, DashboardTheme.TextWhite, "FLAG");
            CreateLegendItem(176f, y, new Color(0.376f, 0.635f, 0.882f), "SPAWN");
        }

        /// <summary>
        /// The swatch sits 22 units left of x and the left-aligned text starts at x + 5. The cross
        /// variant is two crossed 3x11 bars instead of a 9x9 square.
        /// </summary>
        private static void CreateLegendItem(float x, float y, Color colour, string label,
            bool cross = false, float rotation = 0f)
        {
            if (cross)
            {
                CreateColorRect($"Legend_{label}_V", new Vector2(x - 22f, y), new Vector2(3f, 11f), colour, 1f, 0f);
                CreateColorRect($"Legend_{label}_H", new Vector2(x - 22f, y), new Vector2(11f, 3f), colour, 1f, 0f);
            }
            else CreateColorRect($"Legend_{label}", new Vector2(x - 22f, y), new Vector2(9f, 9f), colour, 0.96f, rotation);
            CreateText($"LegendText_{label}", new Vector2(x + 5f, y), new Vector2(52f, 18f), 7.5f,
                TextAlignmentOptions.Left, label, DashboardTheme.TextDim);
        }

        /// <summary>
        /// Projects the camera's forward vector onto the ground plane. Atan2(x, z) gives 0 facing
        /// +z and 90 facing +x. It returns 0 when there is no camera, when the camera looks nearly
        /// straight up or down, or when access throws.
        /// </summary>
        private static float GetLocalLookYaw()
        {
            try
            {
                var cam = GalriBexPlayer.MainCamera;
                if (cam != null)
                {
                    Vector3 forward = cam.transform.forward;
                    forward.y = 0f;
                    if (forward.sqrMagnitude > 0.001f)
                        return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                }
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// No rotation is set here because AcquireMapImage already resets it to identity.
        /// </summary>
        private static void CreateMapCircle(string name, Vector2 pos, float size, Color color, float alpha)
        {
            var image = AcquireMapImage(name);
            image.texture = DashboardTheme.GetCircleTexture(false);
            image.color = new Color(color.r, color.g, color.b, alpha);
            image.raycastTarget = false;
            image.rectTransform.sizeDelta = new Vector2(size, size) * _scale;
            image.rectTransform.anchoredPosition = pos * _scale;
        }

        /// <summary>
        /// The bar sizes are multiplied by scale. At the player marker's 0.62 the bars are about
        /// 4.96 by 14.88 units.
        /// </summary>
        private static void CreateWoundedCross(string name, Vector2 pos, float scale = 1f)
        {
            CreateMapRect(name + "_V", pos, new Vector2(8f, 24f) * scale, DashboardTheme.HealthBleed, 0.96f, 0f);
            CreateMapRect(name + "_H", pos, new Vector2(24f, 8f) * scale, DashboardTheme.HealthBleed, 0.96f, 0f);
        }

        /// <summary>
        /// Tints Unity's white texture, so colour and alpha alone decide the fill. Rotation is in
        /// degrees about z.
        /// </summary>
        private static void CreateMapRect(string name, Vector2 pos, Vector2 size, Color color, float alpha,
            float rotation)
        {
            var image = AcquireMapImage(name);
            image.texture = Texture2D.whiteTexture;
            image.color = new Color(color.r, color.g, color.b, alpha);
            image.raycastTarget = false;
            image.rectTransform.sizeDelta = size * _scale;
            image.rectTransform.anchoredPosition = pos * _scale;
            image.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotation);
        }

        /// <summary>
        /// Font size is scaled along with the box. Wrapping is off and overflow uses an ellipsis,
        /// so text longer than the box is cut rather than wrapped. The shown string is the
        /// localized result of LocalizationModule.T, not the raw argument.
        /// </summary>
        private static void CreateMapText(string name, Vector2 pos, Vector2 size, float fontSize,
            string text, Color color)
        {
            var t = AcquireMapText(name);
            if (_font != null)
                t.font = _font;
            LocalizationText.Prepare(t, text);
            t.rectTransform.sizeDelta = size * _scale;
            t.rectTransform.anchoredPosition = pos * _scale;
            t.fontSize = fontSize * _scale;
            t.alignment = TextAlignmentOptions.Center;
            t.color = color;
            t.richText = true;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.text = LocalizationModule.T(text);
        }

        /// <summary>
        /// Pool slots below _activeMapImageMarkers are already taken this frame. Destroyed entries
        /// at the counter are removed so the list closes up. Then the slot at the counter is
        /// reused, or a new RawImage is created under _mapMarkerRoot on the page's layer. Each
        /// acquisition renames the object, reactivates it and resets scale and rotation. The caller
        /// must then set texture, colour, size and position.
        /// </summary>
        private static RawImage AcquireMapImage(string name)
        {
            // Only entries at or beyond the counter are pruned. Slots already handed out this
            // frame are never removed, so earlier references stay valid.
            while (_activeMapImageMarkers < MapImageMarkerPool.Count &&
                   !TryGetMapImageObject(MapImageMarkerPool[_activeMapImageMarkers], out _))
            {
                MapImageMarkerPool.RemoveAt(_activeMapImageMarkers);
            }

            RawImage image;
            if (_activeMapImageMarkers < MapImageMarkerPool.Count)
            {
                image = MapImageMarkerPool[_activeMapImageMarkers];
            }
            else
            {
                var go = new GameObject(name) { layer = _page.layer };
                go.transform.SetParent(_mapMarkerRoot, false);
                image = go.AddComponent<RawImage>();
                image.raycastTarget = false;
                MapImageMarkerPool.Add(image);
            }
            _activeMapImageMarkers++;
            // If the object turns out to be gone after all, that slot stays counted and the next
            // one is taken through recursion.
            if (!TryGetMapImageObject(image, out var imageObject))
                return AcquireMapImage(name);
            imageObject.name = name;
            imageObject.SetActive(true);
            image.rectTransform.SetParent(_mapMarkerRoot, false);
            image.rectTransform.localScale = Vector3.one;
            image.rectTransform.localRotation = Quaternion.identity;
            return image;
        }

        /// <summary>
        /// Same pooling scheme as AcquireMapImage, with its own list and counter, so text and image
        /// slots advance independently.
        /// </summary>
        private static TextMeshProUGUI AcquireMapText(string name)
        {
            while (_activeMapTextMarkers < MapTextMarkerPool.Count &&
                   !TryGetMapTextObject(MapTextMarkerPool[_activeMapTextMarkers], out _))
            {
                MapTextMarkerPool.RemoveAt(_activeMapTextMarkers);
            }

            TextMeshProUGUI text;
            if (_activeMapTextMarkers < MapTextMarkerPool.Count)
            {
                text = MapTextMarkerPool[_activeMapTextMarkers];
            }
            else
            {
                var go = new GameObject(name) { layer = _page.layer };
                go.transform.SetParent(_mapMarkerRoot, false);
                text = go.AddComponent<TextMeshProUGUI>();
                text.raycastTarget = false;
                MapTextMarkerPool.Add(text);
            }
            _activeMapTextMarkers++;
            if (!TryGetMapTextObject(text, out var textObject))
                return AcquireMapText(name);
            textObject.name = name;
            textObject.SetActive(true);
            text.rectTransform.SetParent(_mapMarkerRoot, false);
            text.rectTransform.localScale = Vector3.one;
            text.rectTransform.localRotation = Quaternion.identity;
            return text;
        }

        /// <summary>
        /// The null check uses Unity's overloaded equality, which also treats destroyed objects as
        /// null. The try/catch turns any exception from reading gameObject into a plain false.
        /// </summary>
        private static bool TryGetMapImageObject(RawImage image, out GameObject go)
        {
            go = null;
            try
            {
                if (image == null)
                    return false;
                go = image.gameObject;
                return go != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryGetMapTextObject(TextMeshProUGUI text, out GameObject go)
        {
            go = null;
            try
            {
                if (text == null)
                    return false;
                go = text.gameObject;
                return go != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Built once and cached in _mapConeTexture. DontUnloadUnusedAsset keeps it from being
        /// freed by unused-asset unloading. The texture is white so the RawImage colour supplies
        /// the tint.
        /// </summary>
        private static Texture2D GetMapConeTexture()
        {
            if (_mapConeTexture != null)
                return _mapConeTexture;
            _mapConeTexture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            _mapConeTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Color clear = Color.clear;
            Color tint = Color.white;
            Vector2 center = new Vector2(48f, 48f);
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f - center.x, y + 0.5f - center.y);
                    float distance = p.magnitude;
                    // Atan2(p.x, p.y) measures from the +y axis, so a 28-degree limit on each side
                    // gives a 56-degree wedge pointing up.
                    float angle = Mathf.Abs(Mathf.Atan2(p.x, p.y) * Mathf.Rad2Deg);
                    bool fill = distance >= 8f && distance <= 44f && angle <= 28f;
                    // Alpha fades with distance as 1 - d/48, so the inner edge at d = 8 is about
                    // 0.83 and the outer edge at d = 44 is about 0.08.
                    float alpha = fill ? Mathf.Clamp01(1f - distance / 48f) : 0f;
                    _mapConeTexture.SetPixel(x, y, fill ? new Color(tint.r, tint.g, tint.b, alpha) : clear);
                }
            }
            _mapConeTexture.Apply();
            return _mapConeTexture;
        }

        /// <summary>
        /// Returns null for a null root. Otherwise it adds a CanvasGroup if needed, starts the
        /// surface fully transparent, non-interactive and inactive, records its base scale for the
        /// scale animation, and enrols it for per-frame updates.
        /// </summary>
        private static TransientSurface RegisterTransientSurface(GameObject root)
        {
            if (root == null)
                return null;
            var group = root.GetComponent<CanvasGroup>();
            if (group == null)
                group = root.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            var surface = new TransientSurface
            {
                Root = root,
                Rect = root.GetComponent<RectTransform>(),
                Group = group,
                BaseScale = root.transform.localScale,
                Visibility = 0f,
                TargetVisible = false
            };
            root.SetActive(false);
            _transientSurfaces.Add(surface);
            return surface;
        }

        /// <summary>
        /// Showing a surface that was hidden or inactive activates it and caps Visibility at 0.08,
        /// so it fades in from near zero instead of popping. It also starts a scale pulse. A
        /// changed content key restarts the pulse too, and a null key is treated as empty. Hiding
        /// only sets the target, and UpdateTransientSurfaces fades the surface and deactivates it.
        /// </summary>
        private static void SetTransientSurfaceTarget(TransientSurface surface, bool visible, string contentKey = "")
        {
            if (surface?.Root == null)
                return;
            if (visible)
            {
                if (!surface.TargetVisible || !surface.Root.activeSelf)
                {
                    surface.Root.SetActive(true);
                    surface.Visibility = Mathf.Min(surface.Visibility, 0.08f);
                    surface.ContentPulseStarted = GalriBexClock.Unscaled;
                }
                if (!string.Equals(surface.ContentKey, contentKey ?? "", StringComparison.Ordinal))
                {
                    surface.ContentKey = contentKey ?? "";
                    surface.ContentPulseStarted = GalriBexClock.Unscaled;
                }
            }
            surface.TargetVisible = visible;
        }

        /// <summary>
        /// Skips the fade, setting visibility and alpha to zero and scale to 96% of base before
        /// deactivating. Any running content pulse is left in place.
        /// </summary>
        private static void HideTransientSurfaceImmediately(TransientSurface surface)
        {
            if (surface?.Root == null)
                return;
            surface.TargetVisible = false;
            surface.Visibility = 0f;
            if (surface.Group != null)
                surface.Group.alpha = 0f;
            surface.Root.transform.localScale = surface.BaseScale * 0.96f;
            surface.Root.SetActive(false);
        }

        /// <summary>
        /// dt is clamped to 0.05 so a long frame cannot jump the animation, and a zero delta does
        /// nothing. The list is walked backwards so RemoveAt does not skip entries.
        /// </summary>
        private static void UpdateTransientSurfaces()
        {
            float dt = Mathf.Clamp(GalriBexClock.UnscaledDelta, 0f, 0.05f);
            if (dt <= 0f)
                return;
            for (int i = _transientSurfaces.Count - 1; i >= 0; i--)
            {
                var surface = _transientSurfaces[i];
                if (surface?.Root == null || surface.Group == null)
                {
                    _transientSurfaces.RemoveAt(i);
                    continue;
                }

                float target = surface.TargetVisible ? 1f : 0f;
                // A negative ContentPulseStarted means no pulse is running.
                bool hasContentPulse = surface.ContentPulseStarted >= 0f;
                // Settled surfaces with no pulse are skipped without rewriting alpha or scale.
                // Hidden ones are deactivated here.
                if (Mathf.Abs(surface.Visibility - target) < 0.002f && !hasContentPulse)
                {
                    surface.Visibility = target;
                    if (!surface.TargetVisible && surface.Root.activeSelf)
                        surface.Root.SetActive(false);
                    continue;
                }

                float speed = surface.TargetVisible ? 23f : 19f;
                // Frame-rate independent smoothing. When showing at dt 0.016, the factor is 1 -
                // exp(-23 * 0.016), about 0.31 of the remaining gap per frame.
                surface.Visibility = Mathf.Lerp(surface.Visibility, target, 1f - Mathf.Exp(-speed * dt));
                if (Mathf.Abs(surface.Visibility - target) < 0.002f)
                    surface.Visibility = target;

                float eased = EaseOutCubic(surface.Visibility);
                surface.Group.alpha = eased;
                float pulse = 1f;
                if (hasContentPulse)
                {
                    float pulseT = Mathf.Clamp01((GalriBexClock.Unscaled - surface.ContentPulseStarted) / 0.16f);
                    // The pulse scales from 97.5% back to 100% over 0.16 seconds, then clears
                    // itself by setting the start time to -1.
                    pulse = Mathf.Lerp(0.975f, 1f, EaseOutCubic(pulseT));
                    if (pulseT >= 1f)
                        surface.ContentPulseStarted = -1f;
                }
                // The final scale combines a 95.5%-to-100% entrance with the pulse, applied to the
                // base scale recorded at registration.
                float scale = Mathf.Lerp(0.955f, 1f, eased) * pulse;
                surface.Root.transform.localScale = surface.BaseScale * scale;
                if (!surface.TargetVisible && surface.Visibility <= 0f)
                    surface.Root.SetActive(false);
            }
        }
    }
}
