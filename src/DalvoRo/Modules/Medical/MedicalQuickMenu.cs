/*
 * Builds a world-space radial medical menu the first time it opens, then drives it every frame
 * from Update. Init hooks the treatment, CPR and targeting events once. An open is first recorded
 * as a request, and TryCompleteOpen completes it only when a camera/hand anchor pose exists. If
 * the anchor is lost, presentation is suspended and any running treatment or CPR is cancelled; if
 * the canvas is lost, the menu goes back to a pending request. A state machine (Hidden, Ring,
 * Treating, Cpr, Success) decides the anchor, what is drawn and whether the pointer acts. Refresh
 * repaints every frame with 15 Hz readouts, and UpdateMenuMotion eases alpha and scale.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using LabFusion.Scene;
using MelonLoader;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.GalriBexUI;
using Il2CppTMPro;
using UnityEngine;
using CoreUi = GalriBex.UI.Core;
using UIImage = UnityEngine.UI.Image;
using UIText = UnityEngine.UI.Text;
using UIRawImage = UnityEngine.UI.RawImage;

namespace DalvoRo.Modules.Medical
{
    // The medical quick menu (QM1).
    //
    // A world-space round menu anchored above the menu hand: a flat ring of treatment slots
    // (Close first, then every catalog treatment) around an inner disc holding the patient chip,
    // the body diagram, the selected region's readout, overall vitals and an ECG strip.
    //
    // A laser from the other hand picks slots, body regions and the patient chip. A running
    // treatment, a CPR session and a brief success confirmation are drawn as overlays over a
    // blacked-out ring; CPR and its success confirmation are anchored in front of the camera.
    //
    // MedicalTargeting chooses who receives the treatment, MedicalTreatmentRunner runs the
    // treatment, and MedicalCprSession owns the CPR state.
    internal static class MedicalQuickMenu
    {
        // ---- geometry (canvas units; the root canvas sits at a small world scale) --------------

        private const float OuterFrac = 0.95f;        // outer boundary of the ring at 95%
        /// <summary>
        /// These fractions are passed to the ring and wedge textures, which span the full 800-unit
        /// rect. Against its 400-unit half they give 0.95 * 400 = 380 (OuterRadius) and 0.645 * 400
        /// = 258 (RingInnerRadius). The pointer hit test uses those two radii, so the drawn band
        /// and the clickable band only line up while these pairs stay in step.
        /// </summary>
        private const float InnerFrac = 0.645f;       // inner boundary of the ring at 64.5%
        private const float OuterLineFrac = 0.945f;   // outer outline
        private const float InnerLineFrac = 0.650f;   // inner outline
        /// <summary>
        /// All slot radii lie inside the 258..380 band. SlotMidRadius is its midpoint: (258 + 380)
        /// / 2 = 319. BuildSlots also uses it to turn a sector angle into an arc length.
        /// </summary>
        private const float SlotIconRadius = 348f;    // value icons around the ring
        private const float SlotLabelRadius = 309f;   // value label, tangent
        private const float SlotCountRadius = 280f;   // inventory count, tangent
        private const float SlotMidRadius = 319f;     // mid-radius of the ring band
        /// <summary>
        /// 72 segments over 360 degrees gives 5 degrees per segment. SetProgressRing lights a
        /// rounded share of them.
        /// </summary>
        private const int ProgressSegmentCount = 72;  // per-segment treatment progress ring
        private const float ProgressRadius = 366f;
        /// <summary>
        /// 72 samples are joined by 71 line segments. Over the 2.6 s window each sample covers 2.6
        /// / 71 ≈ 0.0366 s of trace.
        /// </summary>
        private const int EcgSampleCount = 72;
        private const float EcgWindowSeconds = 2.6f;
        private const float EcgWidth = 292f;
        private const float EcgHeight = 32f;
        private const float FigureScale = 0.78f;      // body diagram fits the inner disc
        private const float CanvasSize = 800f;
        private const float OuterRadius = 380f;
        private const float RingInnerRadius = 258f;
        private const float InnerDiscRadius = 250f;
        private const float RingRectSize = CanvasSize;
        private const float RingHalf = RingRectSize * 0.5f;
        /// <summary>
        /// Every canvas-unit size and radius in this class becomes metres through this scale. For
        /// example, the 380-unit outer radius is 0.19 m.
        /// </summary>
        private const float CanvasWorldScale = 0.0005f; // 800 units * 0.0005 = 0.40 m
        /// <summary>
        /// Used only for the hand anchor: the menu sits this far above the menu hand's palm, and
        /// AnchorOutwardMeters further along the camera-to-hand direction.
        /// </summary>
        private const float AnchorHeightMeters = 0.34f;
        private const float AnchorOutwardMeters = 0.08f;
        /// <summary>
        /// How long the Success state lasts before AdvanceState returns to Ring. RefreshSuccess
        /// times its pop, hold and fade as fractions of this.
        /// </summary>
        private const float SuccessSeconds = 1.15f;

        // ---- canvas nodes -----------------------------------------------------------------------

        private static GameObject _root;
        /// <summary>
        /// Kept separately from _root because the plane intersection reads its forward axis and
        /// InverseTransformPoint, and the open/close motion animates its localScale.
        /// </summary>
        private static RectTransform _rootRect;
        private static UIRawImage _innerDisc;
        private static UIRawImage _innerOutline;
        private static UIRawImage _outerOutline;
        /// <summary>
        /// Stays inactive while the ring is in use. ApplyStateVisibility switches it on, and
        /// UpdateMenuMotion fades it and switches it off.
        /// </summary>
        private static UIRawImage _blackout;
        private static GameObject _innerContent;      // diagram + detail text, shown in the ring

        // top patient target chip
        private static TextMeshProUGUI _patientText;
        private static UIRawImage _patientChip;
        private static UIRawImage _patientChipOutline;
        private static bool _patientChipHovered;

        private static TextMeshProUGUI _regionDetailText;
        private static TextMeshProUGUI _vitalsText;
        private static TextMeshProUGUI _feedbackText;

        private static GameObject _ecgRoot;
        private static TextMeshProUGUI _bpmText;
        /// <summary>
        /// _ecgPhase counts heartbeats as they pass, which MedicalVitals.Waveform turns into a
        /// sample. _ecgAccum holds frame time not yet spent on whole samples.
        /// </summary>
        private static float _ecgPhase;
        private static float _ecgAccum;

        // treatment / CPR overlays drawn over a blacked-out ring
        private static GameObject _overlayRoot;
        private static TextMeshProUGUI _overlayTitle;
        private static TextMeshProUGUI _overlaySubtitle;
        private static TextMeshProUGUI _overlayTimer;
        private static TextMeshProUGUI _overlayHint;
        private static UIRawImage _successIcon;

        /// <summary>
        /// A clock time; once it passes, RefreshReadouts stops showing the feedback line.
        /// </summary>
        private static float _feedbackUntil;
        /// <summary>
        /// True only for a success that came from CPR. It keeps the confirmation at the
        /// camera-front anchor instead of jumping back to the hand.
        /// </summary>
        private static bool _successHoldsFrontAnchor;

        // ---- open / close -----------------------------------------------------------------------

        private static bool _hooked;
        /// <summary>
        /// _openRequested and _openRequestSource describe a pending open. IsOpen stays false until
        /// TryCompleteOpen sets a non-Hidden state.
        /// </summary>
        private static bool _openRequested;
        private static string _openRequestSource;
        /// <summary>
        /// A clock time before which TryCompleteOpen will not try again. It is pushed 1 s ahead on
        /// each attempt that has a valid anchor.
        /// </summary>
        private static float _nextOpenAttemptAt;
        /// <summary>
        /// Set while the root is hidden because no anchor pose exists. The next valid pose snaps
        /// the root to it and replays the open motion instead of easing there.
        /// </summary>
        private static bool _presentationSuspended;

        // The press that opened the menu may still be held when the menu appears. While this flag
        // is up the pointer is hidden and no slot/region/chip presses are accepted until the
        // trigger has actually been released - only then does the pointer go live.
        private static bool _pointerNeedsRelease;

        // Per-scene event logging is capped: a stuck defer path or a flapping controller can
        // otherwise fire the open/defer messages thousands of times in one scene. The cap resets
        // with the scene (OnSceneReady) and never hides the first N events of anything.
        private static int _menuLogsThisScene;
        /// <summary>
        /// Counts LogMenuEvent messages only. Warnings from a failed build are not counted.
        /// </summary>
        private const int MaxMenuLogsPerScene = 20;

        // last networked treatment feedback version this menu has consumed
        private static int _seenTreatmentFeedbackVersion;

        // ----- ring pointer --------------------------------------------------------------------

        // A press must be released before the next one is accepted; this cooldown is a second line
        // of defence for controller jitter right at release.
        private const float PressCooldownSeconds = 0.25f;
        /// <summary>
        /// Plane hits farther than this along the pointer ray are ignored, as are hits closer than
        /// 0.02 m.
        /// </summary>
        private const float PointerRangeMeters = 8f;
        /// <summary>
        /// Pointer hits up to OuterRadius + 24 = 404 canvas units (about 0.2 m) still count as on
        /// the menu and can still pick an outer slot.
        /// </summary>
        private const float PointerEdgeSlack = 24f;
        /// <summary>
        /// A clock time; all three press handlers refuse to fire before it.
        /// </summary>
        private static float _nextPressAllowedAt;
        /// <summary>
        /// Remembers whether last frame hovered a pressable target, so the hover buzz fires only on
        /// entering one.
        /// </summary>
        private static bool _pointerWasOnMenu;
        private static CanvasGroup _rootCanvasGroup;
        private static CanvasGroup _overlayCanvasGroup;
        /// <summary>
        /// The values 0..1 below are eased toward the target flags by UpdateMenuMotion. The eased
        /// value drives CanvasGroup alpha and scale.
        /// </summary>
        private static float _menuVisibility;
        private static bool _menuTargetVisible;
        private static float _overlayVisibility;
        private static bool _overlayTargetVisible;

        // the world-space laser aim: a thin beam from the pointing hand to the ring, with a reticle
        // where it meets the ring. It lives on its own world-space canvas, re-aimed every frame.
        private const float BeamThicknessMeters = 0.004f;
        private const float BeamShortenMeters = 0.01f; // stop short of the ring so the reticle never sits on the beam
        /// <summary>
        /// Built lazily by DrawPointer and destroyed with the canvas. The reticle is a child of the
        /// menu canvas, not of this root.
        /// </summary>
        private static GameObject _laserRoot;
        private static UIRawImage _laserBeam;
        private static UIRawImage _reticle;

        // ---- 15 Hz readout refresh (QM5) --------------------------------------------------------

        private const float ReadoutIntervalSeconds = 1f / 15f;
        /// <summary>
        /// A clock time; setting it to 0 makes the next Refresh repaint the readouts at once.
        /// </summary>
        private static float _nextReadoutAt;

        // ---- build ------------------------------------------------------------------------------

        private static void EnsureCanvas()
        {
            // The build runs only once per canvas lifetime. DestroyCanvas nulls _root, which makes
            // the next open rebuild everything.
            if (_root != null)
            {
                return;
            }

            // A build that throws part-way leaves half-made objects, so they are torn down and
            // _root returns to null. TryCompleteOpen then keeps the request pending and retries
            // after its 1 s throttle.
            try
            {
                BuildCanvas();
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"[MedicalQuickMenu] Build failed: {e}");
                DestroyCanvas();
            }
        }

        /// <summary>
        /// Children are created in drawing order, because later siblings render over earlier ones.
        /// The blackout therefore covers the slots and inner content, and the progress ring, ECG,
        /// overlay and reticle draw over the blackout.
        /// </summary>
        private static void BuildCanvas()
        {
            _root = new GameObject("GalriBexMedicalQuickMenu");
            _root.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            // Sorting order 620 is one above the laser canvas (619), so the menu draws over the
            // beam where they overlap.
            canvas.sortingOrder = 620;

            _rootRect = _root.GetComponent<RectTransform>();
            _rootRect.sizeDelta = new Vector2(CanvasSize, CanvasSize);
            _rootRect.localScale = Vector3.one * CanvasWorldScale;

            _rootCanvasGroup = _root.AddComponent<CanvasGroup>();
            // The canvas starts invisible and non-interactive. BeginMenuOpenMotion raises the
            // alpha, and hit-testing is done in code, never through UI raycasts.
            _rootCanvasGroup.alpha = 0f;
            _rootCanvasGroup.interactable = false;
            _rootCanvasGroup.blocksRaycasts = false;

            Transform root = _root.transform;

            // the inner disc is the fixed center of the menu
            _innerDisc = CreateImage("InnerDisc", root, Vector2.zero,
                new Vector2(InnerDiscRadius * 2f, InnerDiscRadius * 2f),
                MedicalQuickMenuArt.GetDisc(),
                WithAlpha(DashboardTheme.PanelDark, 0.96f), 0f);

            // flat ring band between the inner disc and the outer outline
            CreateImage("RingBand", root, Vector2.zero, RingRect(),
                MedicalQuickMenuArt.GetRing(OuterFrac, InnerFrac),
                WithAlpha(DashboardTheme.Coffee, 0.96f), 0f);

            _outerOutline = CreateImage("OuterOutline", root, Vector2.zero, RingRect(),
                MedicalQuickMenuArt.GetRing(OuterFrac, OuterLineFrac), DashboardTheme.Orange, 0f);
            _innerOutline = CreateImage("InnerOutline", root, Vector2.zero, RingRect(),
                MedicalQuickMenuArt.GetRing(InnerLineFrac, InnerFrac), DashboardTheme.Orange, 0f);

            BuildSlots(root);
            BuildInnerContent(root);

            // full blackout disc shown behind the treatment / CPR overlays
            _blackout = CreateImage("Blackout", root, Vector2.zero,
                new Vector2(CanvasSize * 0.95f, CanvasSize * 0.95f),
                MedicalQuickMenuArt.GetDisc(),
                WithAlpha(DashboardTheme.PanelDark, 0.97f), 0f);
            _blackout.gameObject.SetActive(false);

            BuildProgressRing(root);
            BuildEcg(root);
            BuildOverlay(root);

            _reticle = CreateImage("Reticle", root, Vector2.zero, new Vector2(20f, 20f),
                MedicalQuickMenuArt.GetDisc(), new Color(1f, 1f, 1f, 0.95f), 0f);
            _reticle.gameObject.SetActive(false);

            // The whole tree stays inactive until BeginMenuOpenMotion activates it on a completed
            // open.
            _root.SetActive(false);
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        /// <summary>
        /// Ring textures are stretched over the whole canvas and centred at its origin, so their
        /// radii are fractions of the 400-unit half.
        /// </summary>
        private static Vector2 RingRect()
        {
            return new Vector2(CanvasSize, CanvasSize);
        }

        // Ring slots: Close followed by every catalog treatment in order.
        private static void BuildSlots(Transform parent)
        {
            // The lists are cleared so a rebuild after DestroyCanvas never keeps stale slots.
            _slots.Clear();
            _dividers.Clear();

            IReadOnlyList<MedicalTreatmentOption> options = MedicalTreatmentCatalog.Options;
            // Example with 7 catalog options: count 8, sectorSpan 45 degrees, halfAngle 22.5,
            // wedgeArc = 45 * 0.01745 * 319 ≈ 250.5. That gives iconSize clamp(100.2) = 46,
            // labelSize clamp(35.1) = 19, countSize clamp(28.8) = 15 and labelWidth min(235.5,
            // 170) = 170. More options shrink the sizes toward their lower bounds.
            int count = options.Count + 1; // +1 for Close
            float sectorSpan = 360f / count;
            float halfAngle = sectorSpan * 0.5f;
            float wedgeArc = sectorSpan * Mathf.Deg2Rad * SlotMidRadius;
            float iconSize = Mathf.Clamp(wedgeArc * 0.4f, 22f, 46f);
            float labelSize = Mathf.Clamp(wedgeArc * 0.14f, 14f, 19f);
            float countSize = Mathf.Clamp(wedgeArc * 0.115f, 12f, 15f);
            float labelWidth = Mathf.Min(wedgeArc * 0.94f, 170f);

            // one wedge texture per equal sector
            Texture2D wedge = MedicalQuickMenuArt.GetWedge(OuterFrac, InnerFrac, halfAngle);

            for (int i = 0; i < count; i++)
            {
                bool isClose = i == 0;
                MedicalTreatmentOption option = isClose ? null : options[i - 1];
                // PolarPosition treats 0 degrees as +x and 90 as up, so 270 is straight down.
                // Close always sits at the bottom, and later slots follow counterclockwise: with 8
                // slots, slot 1 is at 315 and slot 2 at 0.
                float angle = Mathf.Repeat(270f + i * sectorSpan, 360f);

                RingSlot entry = new RingSlot
                {
                    Option = option,
                    IsClose = isClose,
                    CenterAngle = angle,
                    HalfAngle = halfAngle
                };

                // hover highlight: a wedge filling the ring band of this slot
                entry.Highlight = CreateImage("SlotHi_" + i, parent, Vector2.zero, RingRect(),
                    wedge, new Color(1f, 1f, 1f, 0f), angle);

                entry.Icon = CreateImage("SlotIcon_" + i, parent, PolarPosition(angle, SlotIconRadius),
                    new Vector2(iconSize, iconSize),
                    MedicalQuickMenuArt.GetIcon(isClose ? MedIcon.Close : option.Icon),
                    DashboardTheme.TextWhite, 0f);

                entry.Label = CreateLabel("SlotLabel_" + i, parent, PolarPosition(angle, SlotLabelRadius),
                    new Vector2(labelWidth, labelSize * 1.5f),
                    labelSize, TextAlignmentOptions.Center, DashboardTheme.TextWhite, TangentRotation(angle));
                entry.Label.text = LocalizationModule.T(isClose ? "CLOSE" : option.Label);

                // Close has no supply count, so its Count stays null. Every later use of Count
                // checks for null.
                if (!isClose)
                {
                    entry.Count = CreateLabel("SlotCount_" + i, parent, PolarPosition(angle, SlotCountRadius),
                        new Vector2(labelWidth, countSize * 1.5f),
                        countSize, TextAlignmentOptions.Center, DashboardTheme.TextDim, TangentRotation(angle));
                }

                _slots.Add(entry);
            }

            // thin radial dividers at the sector boundaries
            for (int i = 0; i < count; i++)
            {
                // Offsetting by halfAngle puts each divider on a sector boundary. Its length 380 -
                // 258 = 122 is centred at the band midpoint 319, so it spans exactly from 258 to
                // 380 along the radius.
                float dividerAngle = Mathf.Repeat(270f + halfAngle + i * sectorSpan, 360f);
                UIRawImage divider = CreateImage("Divider_" + i, parent, PolarPosition(dividerAngle, SlotMidRadius),
                    new Vector2(OuterRadius - RingInnerRadius, 3f), Texture2D.whiteTexture,
                    DashboardTheme.Orange, dividerAngle);
                _dividers.Add(divider);
            }
        }

        // Drawn on the fixed inner disc: patient chip, body diagram, region/vitals/feedback text.
        private static void BuildInnerContent(Transform parent)
        {
            // A 500-unit square at the canvas centre. ApplyStateVisibility switches this one
            // object to hide the chip, diagram and texts together.
            _innerContent = CreateContainer("InnerContent", parent,
                new Vector2(InnerDiscRadius * 2f, InnerDiscRadius * 2f), Vector2.zero);
            Transform content = _innerContent.transform;

            // patient chip at the top; pressing it cycles the patient
            _patientChip = CreateImage("PatientChip", content, PatientChipCenter, PatientChipSize,
                DashboardTheme.GetFillTexture(Mathf.RoundToInt(PatientChipSize.x), Mathf.RoundToInt(PatientChipSize.y)), WithAlpha(DashboardTheme.ButtonBrown, 0.94f), 0f);
            _patientChipOutline = CreateImage("PatientChipOutline", content, PatientChipCenter, PatientChipSize,
                DashboardTheme.GetOutlineTexture(Mathf.RoundToInt(PatientChipSize.x), Mathf.RoundToInt(PatientChipSize.y)), DashboardTheme.OutlineGray, 0f);
            _patientText = CreateLabel("PatientText", content, PatientChipCenter, PatientChipSize - new Vector2(12f, 6f),
                14f, TextAlignmentOptions.Center, DashboardTheme.Orange, 0f);

            // Front-facing body diagram: one rotated box per region, each with a hidden selection
            // box behind it and a tag beside the figure.
            _regions.Clear();
            // Builds one widget per entry in MedicalRules.BodyRegions. A region that appears twice
            // in the list overwrites the earlier entry in _regions.
            foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
            {
                GetFigureLayout(region, out Vector2 offset, out Vector2 size, out float rotation);
                DiagramRegion widget = new DiagramRegion { Region = region, BarTrack = 88f };

                // Example for Head: offset (0, 94) * 0.78 = (0, 73.3), plus FigureCenter (0, 40),
                // gives (0, 113.3). Its box is 40x36 * 0.78 ≈ 31.2x28.1.
                Vector2 center = FigureCenter + offset * FigureScale;
                Vector2 boxSize = size * FigureScale;
                // The selection box is 8 units larger and created before the part, so it shows as
                // a 4-unit rim behind it. RefreshDiagram toggles it for the selected region.
                UIRawImage partSelection = CreateImage("PartSel_" + region, content, center,
                    boxSize + new Vector2(8f, 8f), DashboardTheme.GetFillTexture(48, 48),
                    new Color(DashboardTheme.Orange.r, DashboardTheme.Orange.g, DashboardTheme.Orange.b, 0.55f), rotation);
                partSelection.gameObject.SetActive(false);
                widget.PartSelection = partSelection.gameObject;
                widget.Part = CreateImage("Part_" + region, content, center, boxSize, DashboardTheme.GetFillTexture(48, 48),
                    new Color(DashboardTheme.HealthUnknown.r, DashboardTheme.HealthUnknown.g, DashboardTheme.HealthUnknown.b, 0.85f), rotation);

                BuildRegionTag(content, widget, region);
                _regions[region] = widget;
            }

            // These three lines sit below the figure inside the inner disc. The feedback line sits
            // lowest, at y = -204.
            _regionDetailText = CreateLabel("RegionDetail", content, new Vector2(0f, -80f),
                new Vector2(360f, 34f), 14f, TextAlignmentOptions.Center, DashboardTheme.TextWhite, 0f);
            _vitalsText = CreateLabel("Vitals", content, new Vector2(0f, -111f),
                new Vector2(360f, 26f), 14f, TextAlignmentOptions.Center, DashboardTheme.TextDim, 0f);
            _feedbackText = CreateLabel("Feedback", content, new Vector2(0f, -204f),
                new Vector2(300f, 28f), 13f, TextAlignmentOptions.Center, DashboardTheme.Orange, 0f);
        }

        // Region tag: an outlined dark-fill box holding the region name on its left and the
        // integrity on its right, with a thin health bar along its bottom edge.
        private static void BuildRegionTag(Transform content, DiagramRegion widget, MedicalBodyRegion region)
        {
            // BuildRegionTag stores the tag centre and size on the widget, because
            // UpdateRegionPointer and the bar sizing in RefreshDiagram read them later.
            GetTagLayout(region, out Vector2 center, out Vector2 size);
            widget.TagCenter = center;
            widget.TagSize = size;

            widget.TagFill = CreateImage("TagFill_" + region, content, center, size,
                DashboardTheme.GetFillTexture(Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y)), WithAlpha(DashboardTheme.ButtonBrown, 0.94f), 0f);
            widget.TagOutline = CreateImage("TagOutline_" + region, content, center, size,
                DashboardTheme.GetOutlineTexture(Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y)), DashboardTheme.OutlineGray, 0f);

            // The tag is 104 wide: the name sits left of centre and the value right of centre,
            // both raised 5 units above the bar at -7.
            widget.NameText = CreateLabel("TagName_" + region, content, center + new Vector2(-21f, 5f),
                new Vector2(56f, 18f), 12f, TextAlignmentOptions.Left, DashboardTheme.TextWhite, 0f);
            widget.NameText.text = LocalizationModule.T(ShortRegionName(region));

            widget.ValueText = CreateLabel("TagValue_" + region, content, center + new Vector2(31f, 5f),
                new Vector2(38f, 18f), 12f, TextAlignmentOptions.Right, DashboardTheme.TextDim, 0f);
            widget.ValueText.text = LocalizationModule.T("--");

            // a dark track, with a colored fill whose width tracks integrity (RefreshDiagram sizes it)
            CreateImage("TagTrack_" + region, content, center + new Vector2(0f, -7f),
                new Vector2(widget.BarTrack, 5f), Texture2D.whiteTexture,
                WithAlpha(DashboardTheme.ButtonBrown, 0.94f), 0f);
            widget.BarFill = CreateImage("TagBar_" + region, content, center + new Vector2(0f, -7f),
                new Vector2(2f, 5f), Texture2D.whiteTexture, DashboardTheme.HealthGood, 0f);
        }

        // Human figure layout relative to FigureCenter, before FigureScale is applied.
        private static void GetFigureLayout(MedicalBodyRegion region, out Vector2 offset,
                out Vector2 size, out float rotation)
        {
            // Any region without its own case gets a 20x20 box at FigureCenter.
            switch (region)
            {
                case MedicalBodyRegion.Head:       offset = new Vector2(0f, 94f); size = new Vector2(40f, 36f); rotation = 0f; break;
                case MedicalBodyRegion.Chest:      offset = new Vector2(0f, 50f); size = new Vector2(58f, 50f); rotation = 0f;  break;
                case MedicalBodyRegion.Abdomen:    offset = new Vector2(0f, 6f); size = new Vector2(48f, 42f); rotation = 0f; break;
                // The figure faces the viewer: the patient's right is screen left; arms angle slightly outward.
                case MedicalBodyRegion.RightArm:   offset = new Vector2(-45f, 50f); size = new Vector2(17f, 68f); rotation = -10f; break;
                case MedicalBodyRegion.LeftArm:    offset = new Vector2(45f, 50f); size = new Vector2(17f, 68f); rotation = 10f; break;
                case MedicalBodyRegion.RightLeg:   offset = new Vector2(-15f, -58f); size = new Vector2(19f, 82f); rotation = 0f; break;
                case MedicalBodyRegion.LeftLeg:    offset = new Vector2(15f, -58f); size = new Vector2(19f, 82f); rotation = 0f; break;
                default: offset = Vector2.zero; size = new Vector2(20f, 20f); rotation = 0f; break;
            }
        }

        private static void GetTagLayout(MedicalBodyRegion region, out Vector2 center, out Vector2 size)
        {
            // Every tag is 104x26. Only the centre depends on the region, and any region without a
            // case lands at the disc centre.
            size = new Vector2(104f, 26f);
            switch (region)
            {
                case MedicalBodyRegion.Head:       center = new Vector2(0f, 158f); break;
                case MedicalBodyRegion.Chest:      center = new Vector2(-140f, 104f); break;
                case MedicalBodyRegion.Abdomen:    center = new Vector2(140f, 104f); break;
                case MedicalBodyRegion.RightArm:   center = new Vector2(-170f, 40f); break;
                case MedicalBodyRegion.LeftArm:    center = new Vector2(170f, 40f); break;
                case MedicalBodyRegion.RightLeg:   center = new Vector2(-150f, -30f); break;
                case MedicalBodyRegion.LeftLeg:    center = new Vector2(150f, -30f); break;
                default: center = Vector2.zero; break;
            }
        }

        /// <summary>
        /// Unlisted regions fall back to their upper-cased display name. Both paths pass through
        /// LocalizationModule.T in BuildRegionTag.
        /// </summary>
        private static string ShortRegionName(MedicalBodyRegion region)
        {
            switch (region)
            {
                case MedicalBodyRegion.Head:       return "HEAD";
                case MedicalBodyRegion.Chest:      return "THORAX";
                case MedicalBodyRegion.Abdomen:    return "ABDOMEN";
                case MedicalBodyRegion.LeftArm:    return "L ARM";
                case MedicalBodyRegion.RightArm:   return "R ARM";
                case MedicalBodyRegion.LeftLeg:    return "L LEG";
                case MedicalBodyRegion.RightLeg:   return "R LEG";
                default:                           return MedicalEnumExtensions.DisplayName(region).ToUpperInvariant();
            }
        }

        // 72 outer-ring segments around the clock: segment 0 at twelve, each next segment 5
        // degrees further clockwise.
        private static void BuildProgressRing(Transform parent)
        {
            _progressSegments.Clear();

            // The step is 360 / 72 = 5 degrees. The chord is 2 * 366 * sin(2.5°) ≈ 31.9 units, and
            // the extra 2.5 units make neighbouring segments overlap so the ring has no gaps.
            float angularStepDegrees = 360f / ProgressSegmentCount;
            float chord = 2f * ProgressRadius * Mathf.Sin(angularStepDegrees * 0.5f * Mathf.Deg2Rad);
            float thickness = 13f;
            float baseAngle = 90f; // UI-angle for clock 12

            for (int i = 0; i < ProgressSegmentCount; i++)
            {
                // clockwise: UI angle decreases
                float angle = Mathf.Repeat(baseAngle - i * angularStepDegrees, 360f);
                UIRawImage segment = CreateImage("Progress_" + i, parent, PolarPosition(angle, ProgressRadius),
                    new Vector2(chord + 2.5f, thickness), Texture2D.whiteTexture,
                    RingGreen, angle + 90f);
                // Every segment starts hidden. SetProgressRing shows only the first lit ones.
                segment.gameObject.SetActive(false);
                _progressSegments.Add(segment);
            }
        }

        // ECG strip at the bottom of the ring: base line, bpm label and trace segments (QM5).
        private static void BuildEcg(Transform parent)
        {
            // A 292x58 container that holds the trace with room for the bpm label above.
            // ApplyStateVisibility later moves and scales it for ring and CPR views.
            _ecgRoot = CreateContainer("Ecg", parent, new Vector2(EcgWidth, EcgHeight + 26f),
                new Vector2(0f, -164f));
            Transform ecg = _ecgRoot.transform;

            // flat base line across the strip
            CreateImage("EcgBase", ecg, Vector2.zero, new Vector2(EcgWidth, 1.5f), Texture2D.whiteTexture,
                new Color(1f, 1f, 1f, 0.14f), 0f);

            _bpmText = CreateLabel("Bpm", ecg, new Vector2(0f, 28f),
                new Vector2(EcgWidth, 18f), 13f, TextAlignmentOptions.Center, DashboardTheme.HealthGood, 0f);

            _ecgSegments.Clear();
            // Samples restart at zero on every build, so a rebuilt canvas begins with a flat
            // trace. There is one segment fewer than samples, because segment i joins sample i to
            // sample i+1.
            _ecgSamples = new float[EcgSampleCount];
            for (int i = 0; i < EcgSampleCount - 1; i++)
            {
                UIRawImage seg = CreateImage("EcgSeg_" + i, ecg, Vector2.zero,
                    new Vector2(6f, 2.6f), Texture2D.whiteTexture, DashboardTheme.HealthGood, 0f);
                _ecgSegments.Add(seg);
            }
        }

        private static void BuildOverlay(Transform parent)
        {
            // The overlay has its own CanvasGroup so it can fade independently of the root menu
            // alpha.
            _overlayRoot = CreateContainer("Overlay", parent, new Vector2(CanvasSize, CanvasSize), Vector2.zero);
            Transform overlay = _overlayRoot.transform;
            _overlayCanvasGroup = _overlayRoot.AddComponent<CanvasGroup>();
            _overlayCanvasGroup.alpha = 0f;
            _overlayCanvasGroup.interactable = false;
            _overlayCanvasGroup.blocksRaycasts = false;

            _successIcon = CreateImage("SuccessIcon", overlay, new Vector2(0f, 24f),
                new Vector2(72f, 72f), MedicalQuickMenuArt.GetIcon(MedIcon.Check), RingGreen, 0f);
            _successIcon.gameObject.SetActive(false);

            _overlayTitle = CreateLabel("OverlayTitle", overlay, new Vector2(0f, 132f),
                new Vector2(460f, 38f), 24f, TextAlignmentOptions.Center, DashboardTheme.TextWhite, 0f);
            _overlaySubtitle = CreateLabel("OverlaySubtitle", overlay, new Vector2(0f, 96f),
                new Vector2(460f, 28f), 16f, TextAlignmentOptions.Center, DashboardTheme.Orange, 0f);
            _overlayTimer = CreateLabel("OverlayTimer", overlay, new Vector2(0f, -110f),
                new Vector2(420f, 48f), 34f, TextAlignmentOptions.Center, RingGreen, 0f);
            _overlayHint = CreateLabel("OverlayHint", overlay, new Vector2(0f, -152f),
                new Vector2(460f, 28f), 14f, TextAlignmentOptions.Center, DashboardTheme.TextDim, 0f);

            _overlayRoot.SetActive(false);
        }

        /// <summary>
        /// Standard polar form: 0 degrees points right, and angles grow counterclockwise in canvas
        /// space.
        /// </summary>
        private static Vector2 PolarPosition(float angleDegrees, float radius)
        {
            float radians = angleDegrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians) * radius, Mathf.Sin(radians) * radius);
        }

        // rotation that keeps text tangent to a ring at that angle, readable on both halves
        private static float TangentRotation(float angleDegrees)
        {
            // Examples: 90 (top) gives 0, upright; 0 (right) gives -90; 270 (bottom) gives 180 +
            // 180 = 360, upright again. Exactly 180 stays at 90, because only angles above 180 are
            // flipped.
            float angle = Mathf.Repeat(angleDegrees, 360f);
            // lower half must be rotated a half-turn to stay upright
            float rotation = angle - 90f;
            if (angle > 180f)
            {
                rotation += 180f;
            }

            return rotation;
        }

        // ---- canvas building helpers ------------------------------------------------------------

        private static GameObject CreateContainer(string name, Transform parent, Vector2 size, Vector2 position)
        {
            // Containers stay unrotated with unit scale, so their children's positions are in the
            // same canvas units as the root.
            GameObject go = new GameObject(name);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            rt.localScale = Vector3.one;
            return go;
        }

        private static UIRawImage CreateImage(string name, Transform parent, Vector2 position,
            Vector2 size, Texture2D texture, Color color, float rotation = 0f)
        {
            // Images never take UI raycasts; UpdatePointer does all hit-testing from its own
            // geometry.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            UIRawImage image = go.AddComponent<UIRawImage>();
            image.texture = texture;
            image.color = color;
            image.raycastTarget = false;
            RectTransform rect = image.rectTransform;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            // Rotations below 0.01 degrees leave the default identity rotation untouched.
            if (Mathf.Abs(rotation) > 0.01f)
            {
                rect.localRotation = Quaternion.Euler(0f, 0f, rotation);
            }

            return image;
        }

        private static TextMeshProUGUI CreateLabel(string name, Transform parent, Vector2 position,
            Vector2 size, float fontSize, TextAlignmentOptions alignment, Color color, float rotation = 0f)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // If DashboardTheme has no font, the TextMeshPro default is kept. Labels never wrap
            // and cut overflow with an ellipsis, so long localized text stays on one line.
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = DashboardTheme.GetFont();
            if (font != null)
            {
                label.font = font;
            }
            LocalizationText.Prepare(label, "");
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = color;
            label.richText = true;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform rect = label.rectTransform;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            if (Mathf.Abs(rotation) > 0.01f)
            {
                rect.localRotation = Quaternion.Euler(0f, 0f, rotation);
            }

            return label;
        }

        // ---- lifecycle --------------------------------------------------------------------------

        internal static bool IsOpen => _state != MedicalMenuState.Hidden;

        internal static void Init()
        {
            // Init is guarded so repeated calls do not subscribe the handlers twice.
            if (_hooked)
            {
                return;
            }

            MedicalQuickMenuBinding.Init();
            MedicalTreatmentRunner.Completed += OnTreatmentCompleted;
            MedicalTreatmentRunner.Interrupted += OnTreatmentInterrupted;
            MedicalCprSession.Finished += OnCprFinished;
            MedicalTargeting.SelectionChanged += OnSelectionChanged;
            _hooked = true;
        }

        internal static void OnSceneReady()
        {
            // Every open-request and suspension flag is cleared first, so a request from the
            // previous scene cannot complete in the new one.
            _openRequested = false;
            _openRequestSource = null;
            _nextOpenAttemptAt = 0f;
            _presentationSuspended = false;

            // Any press still being held belongs to the previous scene, so keep the pointer deaf
            // until the trigger is released.
            _pointerNeedsRelease = true;

            // The canvas is dropped, not rebuilt; the next completed open builds a fresh one
            // through EnsureCanvas.
            DestroyCanvas();
            _state = MedicalMenuState.Hidden;
            _feedback = "";
            _successStartedAt = -1f;

            MedicalTreatmentRunner.Reset();
            MedicalCprSession.Reset();
            MedicalTargeting.Reset();
            MedicalQuickMenuBinding.OnSceneReady();
            ResetPointer();

            _menuLogsThisScene = 0;
        }

        /// <summary>
        /// Order matters. The binding toggle and pending open come first, then the anchor checks,
        /// then runner and session updates, then the state advance, placement, motion, pointer and
        /// repaint. A frame that returns early skips everything after that point.
        /// </summary>
        internal static void Update()
        {
            // No menu may be drawn, anchored, or acting while the medical module is off or mod is disabled.
            if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode || !MedicalModule.Enabled)
            {
                // The close starts the fade-out, and UpdateMenuMotion keeps running so the fade
                // can finish and deactivate the root.
                if (IsOpen || _openRequested)
                {
                    Close("disabled");
                }
                UpdateMenuMotion();
                return;
            }

            if (MedicalQuickMenuBinding.FiredThisFrame())
            {
                Toggle();
            }

            // a pending open completes once the anchor and canvas are available
            if (_openRequested)
            {
                TryCompleteOpen();
            }

            if (!IsOpen)
            {
                UpdateMenuMotion();
                return;
            }

            // Unity reports a destroyed object as null here. The open menu is then turned back
            // into a pending request with no throttle, so TryCompleteOpen can rebuild the canvas
            // once an anchor is available.
            if (_root == null)
            {
                SuspendPresentation("menu canvas unavailable");
                DestroyCanvas();
                _state = MedicalMenuState.Hidden;
                _openRequested = true;
                _openRequestSource = "canvas recovery";
                _nextOpenAttemptAt = 0f;
                LogMenuEvent("Open from canvas recovery pending: waiting for camera/hand or canvas");
                return;
            }

            // If there is no pose, the menu is suspended before the runner or CPR session is
            // updated this frame; SuspendPresentation cancels both.
            if (!TryGetAnchorPose(out Vector3 anchoredPosition, out Quaternion anchoredRotation))
            {
                SuspendPresentation("camera/hand anchor unavailable");
                return;
            }

            // MedicalTargeting.Clamp runs before the runner and session update, and AdvanceState
            // runs after them, so a treatment that ends this frame moves the state in the same
            // frame.
            MedicalTargeting.Clamp();
            MedicalTreatmentRunner.Update();
            MedicalCprSession.Update();
            AdvanceState();

            // The state may have changed the anchor (CPR and its success sit in front of the
            // camera), so sample the pose again.
            if (!TryGetAnchorPose(out Vector3 position, out Quaternion rotation))
            {
                SuspendPresentation("camera/hand anchor unavailable");
                return;
            }

            // After a suspension the root has been inactive, so easing from its old pose would
            // sweep across the view; it is snapped to the pose instead.
            if (_presentationSuspended)
            {
                // the anchor is back: snap to it and replay the open motion
                _root.transform.position = position;
                _root.transform.rotation = rotation;
                _presentationSuspended = false;
                BeginMenuOpenMotion();
                LogMenuEvent("Presentation resumed: recovered pose snapped to current rig");
            }
            else
            {
                UpdateAnchor(position, rotation);
            }

            UpdateMenuMotion();
            UpdatePointerWhenReady();
            Refresh();
        }

        // The binding toggles between requesting an open and closing (QM6).
        internal static void Toggle()
        {
            // A pending request counts as open here, so a second press of the binding cancels an
            // open that is still waiting for an anchor.
            if (IsOpen || _openRequested)
            {
                Close("binding");
            }
            else
            {
                Open("binding");
            }
        }

        // Throttled per scene, see MaxMenuLogsPerScene.
        private static void LogMenuEvent(string what)
        {
            // Once 20 messages have been logged, later ones are dropped until OnSceneReady resets
            // the count.
            if (_menuLogsThisScene >= MaxMenuLogsPerScene)
            {
                return;
            }

            _menuLogsThisScene++;
            MelonLogger.Msg("[MedicalQuickMenu] " + what);
        }

        internal static void Open()
        {
            Open("dashboard");
        }

        internal static void Open(string source)
        {
            // A second call while open or pending is ignored, so the first request keeps its
            // source.
            if (IsOpen || _openRequested)
            {
                return;
            }

            if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode || !MedicalModule.Enabled)
            {
                return;
            }

            _openRequested = true;
            _openRequestSource = source;
            _nextOpenAttemptAt = 0f;

            // The open is tried at once; it is only logged as pending when no anchor or canvas was
            // available this frame.
            TryCompleteOpen();
            if (_openRequested)
            {
                LogMenuEvent("Open from " + source + " pending: waiting for camera/hand or canvas");
            }
        }

        private static void TryCompleteOpen()
        {
            // A request is kept and completed on a later Update if the camera or hand is
            // momentarily unavailable. The rate limit avoids constructing a canvas every frame
            // during a bad load.
            if (!_openRequested || GalriBexClock.Now < _nextOpenAttemptAt || !TryGetAnchorPose(out Vector3 position, out Quaternion rotation))
            {
                return;
            }

            // The throttle is set before the build, so a build that keeps failing is tried at most
            // once a second.
            _nextOpenAttemptAt = GalriBexClock.Now + 1.0f;
            EnsureCanvas();
            if (_root == null)
            {
                return;
            }

            string openedFrom = _openRequestSource;
            _openRequested = false;
            _openRequestSource = null;
            _presentationSuspended = false;
            // The press that opened the menu may still be held, so the pointer must see a release
            // first.
            _pointerNeedsRelease = true;
            _root.transform.position = position;
            _root.transform.rotation = rotation;
            LogMenuEvent("Opened from " + openedFrom);
            BeginMenuOpenMotion();

            // A treatment or CPR session that is still running resumes its overlay on reopen;
            // otherwise the ring shows.
            _state = MedicalTreatmentRunner.IsRunning
                ? MedicalMenuState.Treating
                : MedicalCprSession.Active ? MedicalMenuState.Cpr : MedicalMenuState.Ring;
            _nextReadoutAt = 0f;
            // Hidden and -1 can never equal the current state and accent key after an open, so
            // ApplyStateVisibility and ApplyAccent both run on this Refresh.
            _appliedVisualState = MedicalMenuState.Hidden; // force the visibility pass below
            _appliedAccentKey = -1; // force an accent re-tint
            ResetPointer();
            Refresh();
        }

        // Closing also cancels a running treatment or CPR session.
        internal static void Close(string reason)
        {
            // The pending request is cleared even when the menu is not open, which is how Toggle
            // cancels an open still waiting for an anchor.
            _openRequested = false;
            _openRequestSource = null;
            _nextOpenAttemptAt = 0f;

            if (!IsOpen)
            {
                return;
            }

            if (MedicalTreatmentRunner.IsRunning)
            {
                MedicalTreatmentRunner.Cancel("Cancelled: menu closed");
            }

            if (MedicalCprSession.Active)
            {
                MedicalCprSession.Abort("CPR cancelled: menu closed");
            }

            // The canvas is kept. BeginMenuCloseMotion only sets the fade target, and
            // UpdateMenuMotion deactivates the root once visibility reaches 0.
            _state = MedicalMenuState.Hidden;
            _presentationSuspended = false;
            _pointerNeedsRelease = true;
            _successStartedAt = -1f;
            BeginMenuCloseMotion();
            ResetPointer();
            LogMenuEvent("Closed (" + reason + ")");
        }

        // Hides the menu while the anchor is unavailable without closing it; the menu state is
        // kept so it resumes once the anchor pose is back.
        private static void SuspendPresentation(string reason = "camera/hand anchor unavailable")
        {
            // the trigger must be seen released again before presses are accepted
            _pointerNeedsRelease = true;

            // Unlike Close, the root is hidden at once with no fade, and the state stays as it
            // was.
            if (_root != null)
            {
                _root.SetActive(false);
            }
            SetPointerVisible(false);

            // Logging, pointer reset and cancellation happen only on the first call of a
            // suspension; later calls just keep the root and pointer hidden.
            if (!_presentationSuspended)
            {
                _presentationSuspended = true;
                LogMenuEvent("Presentation suspended: " + reason);
                ResetPointer();

                // a treatment or CPR session must not keep running while the menu cannot be shown
                if (MedicalTreatmentRunner.IsRunning)
                {
                    MedicalTreatmentRunner.Cancel("Cancelled: medical menu anchor unavailable");
                }
                if (MedicalCprSession.Active)
                {
                    MedicalCprSession.Abort("CPR cancelled: medical menu anchor unavailable");
                }
            }
        }

        // Samples the pointing hand with a release handshake: once the trigger has been seen
        // released, the user points at a slot/chip and presses to select it (QM4).
        private static void UpdatePointerWhenReady()
        {
            try
            {
                // The pointer is always the hand opposite the menu hand, matching TryGetPointerRay
                // and TriggerPressedThisFrame.
                BaseController pointerController = MedicalQuickMenuBinding.MenuOnRightHand
                    ? BoneLib.Player.LeftController
                    : BoneLib.Player.RightController;
                if (pointerController == null)
                {
                    _pointerNeedsRelease = true;
                    SetPointerVisible(false);
                    return;
                }

                if (_pointerNeedsRelease)
                {
                    // An earlier press may still be held; no ray, no laser, no presses.
                    SetPointerVisible(false);
                    // This reads whether the button is held, not the press edge, so the pointer
                    // goes live on the first frame the trigger is seen up.
                    if (!pointerController.GetPrimaryInteractionButton())
                    {
                        _pointerNeedsRelease = false;
                    }
                    return;
                }
            }
            catch
            {
                // Any exception from the controller API puts the pointer back into the release
                // handshake.
                _pointerNeedsRelease = true;
                SetPointerVisible(false);
                return;
            }

            UpdatePointer();
        }

        // ---- state machine ----------------------------------------------------------------------

        private static void AdvanceState()
        {
            // FusionSyncModule bumps a version for each networked treatment result, and comparing
            // it shows a new result once. The first frame after start adopts whatever result is
            // current.
            if (_seenTreatmentFeedbackVersion != FusionSyncModule.TreatmentFeedbackVersion)
            {
                _seenTreatmentFeedbackVersion = FusionSyncModule.TreatmentFeedbackVersion;
                SetFeedback(FusionSyncModule.LastTreatmentFeedback);

                // an accepted networked treatment shows the success confirmation when nothing else runs
                if (FusionSyncModule.LastTreatmentAccepted && !MedicalTreatmentRunner.IsRunning && !MedicalCprSession.Active)
                {
                    BeginSuccess(FusionSyncModule.LastTreatmentWasCpr);
                    Haptic(0.75f);
                }
            }

            // Treating and Cpr stay put while a success timer is running (_successStartedAt >= 0).
            // Only Success itself returns to Ring once SuccessSeconds have passed.
            switch (_state)
            {
                case MedicalMenuState.Ring:
                    if (MedicalTreatmentRunner.IsRunning)
                    {
                        _state = MedicalMenuState.Treating;
                    }
                    else if (MedicalCprSession.Active)
                    {
                        _state = MedicalMenuState.Cpr;
                    }
                    break;
                case MedicalMenuState.Treating:
                    if (!MedicalTreatmentRunner.IsRunning && _successStartedAt < 0f)
                    {
                        _state = MedicalMenuState.Ring;
                    }
                    break;
                case MedicalMenuState.Cpr:
                    if (!MedicalCprSession.Active && _successStartedAt < 0f)
                    {
                        _state = MedicalMenuState.Ring;
                    }
                    break;
                case MedicalMenuState.Success:
                    if (GalriBexClock.Now - _successStartedAt >= SuccessSeconds)
                    {
                        _successStartedAt = -1f;
                        _successHoldsFrontAnchor = false;
                        _state = MedicalMenuState.Ring;
                    }
                    break;
            }
        }

        private static void BeginSuccess(bool fromCpr)
        {
            // The state switch happens at once, and the anchor choice in TryGetAnchorPose reads
            // _successHoldsFrontAnchor on the next sample.
            _successStartedAt = GalriBexClock.Now;
            _successHoldsFrontAnchor = fromCpr;
            _state = MedicalMenuState.Success;
        }

        private static void OnTreatmentCompleted(MedicalTreatmentRun run, bool applied, string feedback)
        {
            SetFeedback(feedback);
            // Only a successful treatment on yourself shows the confirmation. Any other completion
            // just returns to the ring with the feedback text.
            if (applied && run.IsSelf)
            {
                BeginSuccess(fromCpr: false);
                Haptic(0.75f);
            }
            else
            {
                _state = MedicalMenuState.Ring;
            }
        }

        private static void OnTreatmentInterrupted(MedicalTreatmentRun run, string reason)
        {
            SetFeedback(reason);
            // The handler may fire while the menu is hidden, so it keeps the state Hidden instead
            // of reviving the ring.
            _state = IsOpen ? MedicalMenuState.Ring : MedicalMenuState.Hidden;
        }

        private static void OnCprFinished(bool sent, string reason)
        {
            SetFeedback(reason);
            // A finish while hidden leaves the state alone, so IsOpen does not turn true from this
            // event.
            if (IsOpen)
            {
                _state = MedicalMenuState.Ring;
            }
        }

        private static void OnSelectionChanged()
        {
            // force an immediate diagram/readout repaint
            _nextReadoutAt = 0f;
        }

        internal static void SetFeedback(string text)
        {
            // Null becomes empty text. Each call shows the message for 4.5 s from now.
            _feedback = text ?? "";
            _feedbackUntil = GalriBexClock.Now + 4.5f;
        }

        // Smoothly follows the anchor pose; translation is softer than rotation.
        private static void UpdateAnchor(Vector3 position, Quaternion rotation)
        {
            if (_root == null)
            {
                return;
            }

            // The smoothing is independent of frame rate. At 90 fps (Delta ≈ 0.0111 s) position
            // moves 1 - e^-0.2 ≈ 18% of the way each frame and rotation 1 - e^-0.156 ≈ 14%.
            float lag = 1f - Mathf.Exp(-18f * GalriBexClock.Delta);
            float rotationLag = 1f - Mathf.Exp(-14f * GalriBexClock.Delta);
            _root.transform.position = Vector3.Lerp(_root.transform.position, position, lag);
            _root.transform.rotation = Quaternion.Slerp(_root.transform.rotation, rotation, rotationLag);
        }

        // Instant placement at the current anchor pose.
        private static void SnapAnchor()
        {
            // When CPR starts, the menu jumps to the camera-front anchor instead of sliding there
            // from the hand.
            if (_root == null || !TryGetAnchorPose(out Vector3 position, out Quaternion rotation))
            {
                return;
            }

            _root.transform.position = position;
            _root.transform.rotation = rotation;
        }

        // Above and slightly beyond the menu hand, or in front of the camera during CPR and a CPR
        // success; always facing away from the camera.
        private static bool TryGetAnchorPose(out Vector3 position, out Quaternion rotation)
        {
            // The outputs are set first so every false return leaves them at zero and identity.
            position = Vector3.zero;
            rotation = Quaternion.identity;

            try
            {
                Camera camera = GalriBexPlayer.MainCamera;
                // Unity's bool conversion treats a destroyed camera as missing.
                if (!camera)
                {
                    return false;
                }

                Transform cameraTransform = camera.transform;
                Vector3 cameraPosition = cameraTransform.position;
                if (!Finite(cameraPosition) || !Finite(cameraTransform.forward) ||
                    !Finite(cameraTransform.up))
                {
                    return false;
                }

                // Front anchor: 0.9 m along the camera forward and 0.22 m down along the camera
                // up, independent of either hand.
                if (_state == MedicalMenuState.Cpr ||
                    (_state == MedicalMenuState.Success && _successHoldsFrontAnchor))
                {
                    position = cameraPosition + cameraTransform.forward * 0.9f -
                               cameraTransform.up * 0.22f;
                }
                else
                {
                    if (!TryGetMenuHandPosition(out Vector3 handPosition) || !Finite(handPosition))
                    {
                        return false;
                    }

                    // The outward push follows the full camera-to-hand direction, including its
                    // vertical part. It falls back to camera forward when the hand is within 1 cm
                    // of the camera.
                    Vector3 outward = handPosition - cameraPosition;
                    outward = outward.sqrMagnitude < 0.0001f
                        ? cameraTransform.forward
                        : outward.normalized;
                    position = handPosition +
                               outward * AnchorOutwardMeters +
                               Vector3.up * AnchorHeightMeters;
                }

                // A menu sitting on the camera has no direction to face, so the pose is rejected.
                Vector3 toMenu = position - cameraPosition;
                if (!Finite(position) || !Finite(toMenu) || toMenu.sqrMagnitude < 0.000001f)
                {
                    return false;
                }

                // The canvas forward points away from the camera with world up kept, so the front
                // face of the canvas faces the viewer.
                rotation = Quaternion.LookRotation(toMenu, Vector3.up);
                return true;
            }
            catch
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return false;
            }
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static bool TryGetMenuHandPosition(out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                bool right = MedicalQuickMenuBinding.MenuOnRightHand;
                // Prefers the palm transform, then the hand, then the controller; with none of
                // these there is no hand anchor.
                Hand hand = right ? Player.RightHand : Player.LeftHand;
                if (hand != null)
                {
                    Transform palm = hand.palmPositionTransform;
                    position = palm != null ? palm.position : hand.transform.position;
                    return true;
                }

                BaseController controller = right ? Player.RightController : Player.LeftController;
                if (controller == null)
                {
                    return false;
                }

                position = controller.transform.position;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void Haptic(float strength)
        {
            try
            {
                if (!Player.ControllersExist)
                {
                    return;
                }

                // Haptics always go to the pointing hand, not the hand holding the menu.
                BaseController controller = MedicalQuickMenuBinding.MenuOnRightHand
                    ? Player.LeftController
                    : Player.RightController;
                controller?.Haptic(strength);
            }
            catch
            {
                // haptics are cosmetic
            }
        }

        private static void DestroyCanvas()
        {
            if (_root != null)
            {
                // The reticle is a child of _root and goes with it; DestroyPointerVisuals removes
                // the separate laser canvas.
                UnityEngine.Object.Destroy(_root);
            }
            DestroyPointerVisuals();
            _root = null;
            _rootRect = null;
            // The lists are cleared but keep their objects' references no longer; a later
            // BuildCanvas fills them again from scratch.
            _slots.Clear();
            _regions.Clear();
            _dividers.Clear();
            _progressSegments.Clear();
            _ecgSegments.Clear();
            _innerDisc = null;
            _innerOutline = null;
            _outerOutline = null;
            _blackout = null;
            _innerContent = null;
            _patientText = null;
            _patientChip = null;
            _patientChipOutline = null;
            _regionDetailText = null;
            _vitalsText = null;
            _feedbackText = null;
            _ecgRoot = null;
            _bpmText = null;
            _overlayRoot = null;
            _overlayTitle = null;
            _overlaySubtitle = null;
            _overlayTimer = null;
            _overlayHint = null;
            _successIcon = null;
            ResetMenuMotion();
        }

        // ---- rendering --------------------------------------------------------------------------

        private static Color AccentColor => MedicalTargeting.IsTreatingRemote ? RemoteBlue : DashboardTheme.Orange;

        // ---- pointer input (QM4) ----------------------------------------------------------------

        private static bool CanFireNow(bool pressed)
        {
            // Combines the press edge with the shared cooldown, so one press accepted anywhere
            // blocks all targets for 0.25 s.
            return pressed && GalriBexClock.Now >= _nextPressAllowedAt;
        }

        private static void ResetPointer()
        {
            _nextPressAllowedAt = 0f;
            _pointerWasOnMenu = false;
            // Re-arming every target means the next press edge over any of them can fire.
            _patientChipArmed = true;
            _patientChipHovered = false;
            foreach (RingSlot slot in _slots)
            {
                slot.Armed = true;
                slot.Hovered = false;
            }

            foreach (DiagramRegion region in _regions.Values)
            {
                region.Armed = true;
            }

            SetPointerVisible(false);
        }

        private static void UpdatePointer()
        {
            bool pressHandled = false;
            if (_rootRect == null)
            {
                return;
            }

            // Hover and presses only work in Ring; overlay states hide the laser and clear hover.
            if (_state != MedicalMenuState.Ring)
            {
                ClearHover();
                SetPointerVisible(false);
                return;
            }

            if (!TryGetPointerRay(out Vector3 worldOrigin, out Vector3 worldDirection) ||
                !TryIntersectMenuPlane(worldOrigin, worldDirection, out Vector3 worldHit, out Vector2 localPoint))
            {
                ClearHover();
                SetPointerVisible(false);
                return;
            }

            // The radius of 404 units decides only whether the beam shows as bright with a
            // reticle. Slots, chip and tags do their own hit tests.
            bool onMenu = localPoint.magnitude <= OuterRadius + PointerEdgeSlack;
            DrawPointer(worldOrigin, worldHit, localPoint, onMenu);

            if (!onMenu)
            {
                ClearHover();
                _pointerWasOnMenu = false;
                return;
            }

            // The chip, slots and regions are checked in that order. A fired press sets
            // _nextPressAllowedAt past Now, so CanFireNow fails for the later checks and at most
            // one target acts per frame.
            bool pressed = TriggerPressedThisFrame();
            pressHandled |= UpdatePatientChipPointer(localPoint, pressed);
            pressHandled |= UpdateSlotPointer(localPoint, pressed);
            pressHandled |= UpdateRegionPointer(localPoint, pressed);

            // brief buzz when the pointer lands on a target that can be pressed
            bool hoveringTarget = pressHandled;
            if (hoveringTarget && !_pointerWasOnMenu)
            {
                Haptic(0.25f);
            }
            _pointerWasOnMenu = hoveringTarget;
        }

        private static bool UpdatePatientChipPointer(Vector2 point, bool pressed)
        {
            // A 240x32 chip plus 6 units of padding on each side gives a 252x44 box centred at (0,
            // 196).
            Vector2 half = PatientChipSize * 0.5f + new Vector2(6f, 6f);
            Vector2 delta = point - PatientChipCenter;
            bool over = Mathf.Abs(delta.x) <= half.x && Mathf.Abs(delta.y) <= half.y;
            _patientChipHovered = over;
            if (!over)
            {
                _patientChipArmed = true;
                return false;
            }

            // Hovered without firing still returns true, so UpdatePointer treats the chip as a
            // target for the hover buzz.
            if (!CanFireNow(pressed) || !_patientChipArmed)
            {
                return true;
            }

            // edge-triggered so holding the button down changes the patient exactly once
            _patientChipArmed = false;
            _nextPressAllowedAt = GalriBexClock.Now + PressCooldownSeconds;
            Haptic(0.45f);
            SetFeedback(MedicalTargeting.CyclePatient());
            return true;
        }

        // ring slot under the cursor: radius decides ring-vs-outside, angle picks the slot
        private static bool UpdateSlotPointer(Vector2 point, bool pressed)
        {
            // Only points between radius 258 and 404 count, so presses on the inner disc never
            // reach a slot.
            float radius = point.magnitude;
            bool inRing = radius >= RingInnerRadius && radius <= OuterRadius + PointerEdgeSlack;
            // Atan2 gives -180..180 degrees, and Repeat maps it into 0..360 to match the slot
            // centre angles.
            float angle = Mathf.Repeat(Mathf.Atan2(point.y, point.x) * Mathf.Rad2Deg, 360f);

            bool anyHovered = false;
            foreach (RingSlot slot in _slots)
            {
                // DeltaAngle handles the wrap at 0/360. Example with 8 slots: a point at (0, -300)
                // has angle 270, which is 0 away from Close, within its 22.5-degree half width.
                bool hovering = inRing && Mathf.Abs(Mathf.DeltaAngle(angle, slot.CenterAngle)) <= slot.HalfAngle;
                slot.Hovered = hovering;
                if (!hovering)
                {
                    slot.Armed = true;
                    continue;
                }

                anyHovered = true;
                // The first hovered slot that can fire wins and the loop stops. Slots after it
                // keep last frame's Hovered and Armed values for this frame.
                if (CanFireNow(pressed) && slot.Armed)
                {
                    slot.Armed = false;
                    _nextPressAllowedAt = GalriBexClock.Now + PressCooldownSeconds;
                    Haptic(0.55f);
                    ActivateSlot(slot);
                    return true;
                }
            }

            return anyHovered;
        }

        // region tags beside the body diagram select the region
        private static bool UpdateRegionPointer(Vector2 point, bool pressed)
        {
            bool anyHovered = false;
            foreach (DiagramRegion region in _regions.Values)
            {
                // Each 104x26 tag is padded by 4 units per side, giving a 112x34 hit box around
                // TagCenter.
                Vector2 half = region.TagSize * 0.5f + new Vector2(4f, 4f);
                Vector2 delta = point - region.TagCenter;
                bool hovering = Mathf.Abs(delta.x) <= half.x && Mathf.Abs(delta.y) <= half.y;
                if (!hovering)
                {
                    region.Armed = true;
                    continue;
                }

                anyHovered = true;
                if (CanFireNow(pressed) && region.Armed)
                {
                    region.Armed = false;
                    _nextPressAllowedAt = GalriBexClock.Now + PressCooldownSeconds;
                    Haptic(0.4f);
                    // Selection goes through MedicalTargeting, whose SelectionChanged handler
                    // zeroes _nextReadoutAt so the diagram repaints on this frame's Refresh.
                    MedicalTargeting.SelectRegion(region.Region);
                    SetFeedback(MedicalEnumExtensions.DisplayName(region.Region) + " selected");
                    return true;
                }
            }

            return anyHovered;
        }

        private static void ClearHover()
        {
            // Used whenever the pointer leaves the menu or is unavailable. Everything is re-armed,
            // so the next press edge over a target can fire.
            foreach (RingSlot slot in _slots)
            {
                slot.Hovered = false;
                slot.Armed = true;
            }

            foreach (DiagramRegion region in _regions.Values)
            {
                region.Armed = true;
            }

            _patientChipArmed = true;
            _patientChipHovered = false;
            _pointerWasOnMenu = false;
        }

        // fires on the trigger press over a slot
        private static void ActivateSlot(RingSlot slot)
        {
            if (slot.IsClose)
            {
                Close("close button");
                return;
            }

            // Option is null only for Close, which returned above.
            StartOption(slot.Option);
        }

        // starts CPR or a timed treatment for the chosen option
        private static void StartOption(MedicalTreatmentOption option)
        {
            if (option == null)
            {
                return;
            }

            // A CPR start switches to the front anchor at once. A treatment start keeps the hand
            // anchor. Either way the feedback is shown, whether or not the start succeeded.
            if (option.IsInteractiveCpr)
            {
                if (MedicalCprSession.TryStart(out string cprFeedback))
                {
                    _state = MedicalMenuState.Cpr;
                    SnapAnchor();
                }
                SetFeedback(cprFeedback);
                return;
            }

            if (MedicalTreatmentRunner.Start(option, out string feedback))
            {
                _state = MedicalMenuState.Treating;
            }
            SetFeedback(feedback);
        }

        private static bool TryGetPointerRay(out Vector3 origin, out Vector3 direction)
        {
            origin = Vector3.zero;
            direction = Vector3.forward;

            try
            {
                // The ray runs along the pointing controller's forward axis from its position.
                BaseController controller = MedicalQuickMenuBinding.MenuOnRightHand
                    ? BoneLib.Player.LeftController
                    : BoneLib.Player.RightController;
                if (controller == null)
                {
                    return false;
                }

                Transform transform = controller.transform;
                origin = transform.position;
                direction = transform.forward;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TriggerPressedThisFrame()
        {
            try
            {
                BaseController controller = MedicalQuickMenuBinding.MenuOnRightHand
                    ? BoneLib.Player.LeftController
                    : BoneLib.Player.RightController;
                // GetPrimaryInteractionButtonDown reports only the frame the button goes down, so
                // a held trigger does not repeat presses.
                return controller != null && controller.GetPrimaryInteractionButtonDown();
            }
            catch
            {
                return false;
            }
        }

        private static bool TryIntersectMenuPlane(Vector3 origin, Vector3 direction, out Vector3 world, out Vector2 point)
        {
            world = Vector3.zero;
            point = Vector2.zero;

            // Ray-plane intersection: distance = dot(planePoint - origin, normal) / dot(direction,
            // normal). Rays within about 0.0006 degrees of parallel to the canvas are rejected.
            Vector3 normal = _rootRect.forward;
            float denominator = Vector3.Dot(direction, normal);
            if (Mathf.Abs(denominator) < 0.00001f)
            {
                return false;
            }

            float distance = Vector3.Dot(_rootRect.position - origin, normal) / denominator;
            // Hits behind the hand, within 2 cm of it, or more than 8 m away do not count.
            if (distance <= 0.02f || distance > PointerRangeMeters)
            {
                return false;
            }

            world = origin + direction * distance;
            // The root's scale includes 0.0005, so the local point comes out in canvas units that
            // compare directly with the radii and tag boxes.
            Vector3 local = _rootRect.InverseTransformPoint(world);
            point = new Vector2(local.x, local.y);
            return true;
        }


        private static void BeginMenuOpenMotion()
        {
            if (_root == null)
            {
                return;
            }

            // The root starts at 93% scale with alpha 0. UpdateMenuMotion eases both to 100% and
            // opaque.
            _root.SetActive(true);
            _menuTargetVisible = true;
            _menuVisibility = 0f;
            if (_rootCanvasGroup != null)
            {
                _rootCanvasGroup.alpha = 0f;
            }
            if (_rootRect != null)
            {
                _rootRect.localScale = Vector3.one * CanvasWorldScale * 0.93f;
            }
        }

        private static void BeginMenuCloseMotion()
        {
            _menuTargetVisible = false;
        }

        private static void UpdateMenuMotion()
        {
            if (_root == null || _rootCanvasGroup == null || _rootRect == null)
            {
                return;
            }

            // A long frame is capped at 0.05 s, so a hitch does not make the fade jump.
            float dt = Mathf.Clamp(GalriBexClock.UnscaledDelta, 0f, 0.05f);
            float menuTarget = _menuTargetVisible ? 1f : 0f;
            // Exponential easing never reaches the target exactly, so snap the last residue.
            if (Mathf.Abs(_menuVisibility - menuTarget) < 0.002f)
            {
                _menuVisibility = menuTarget;
            }

            if (Mathf.Abs(_menuVisibility - menuTarget) >= 0.002f)
            {
                // Opening eases faster than closing. At 90 fps (dt ≈ 0.0111 s) opening covers 1 -
                // e^-0.267 ≈ 23% of the remaining gap per frame and closing about 20%.
                float smoothing = _menuTargetVisible ? 24f : 20f;
                _menuVisibility = Mathf.Lerp(_menuVisibility, menuTarget, 1f - Mathf.Exp(-smoothing * dt));
                if (Mathf.Abs(_menuVisibility - menuTarget) < 0.002f)
                {
                    _menuVisibility = menuTarget;
                }
                float eased = EaseOutCubic(_menuVisibility);
                _rootCanvasGroup.alpha = eased;
                _rootRect.localScale = Vector3.one * CanvasWorldScale * Mathf.Lerp(0.93f, 1f, eased);
            }

            // The root is deactivated only after the fade-out reaches exactly 0, which the residue
            // snap guarantees.
            if (!_menuTargetVisible && _menuVisibility <= 0f)
            {
                _root.SetActive(false);
                return;
            }

            bool overlayWanted = _state == MedicalMenuState.Treating || _state == MedicalMenuState.Cpr ||
                                 _state == MedicalMenuState.Success;
            // On each change into an overlay state, the overlay restarts its fade from at most
            // 0.12, so switching from treatment to success visibly pops again.
            if (_lastMotionState != _state)
            {
                _lastMotionState = _state;
                if (overlayWanted)
                {
                    _overlayVisibility = Mathf.Min(_overlayVisibility, 0.12f);
                    if (_overlayRoot != null)
                    {
                        _overlayRoot.SetActive(true);
                    }
                }
            }

            // Leaving the overlay states fades the overlay toward 0. It and the blackout are
            // switched off only when it gets there.
            _overlayTargetVisible = overlayWanted;
            float overlayTarget = _overlayTargetVisible ? 1f : 0f;
            // same residue snap as the root menu
            if (Mathf.Abs(_overlayVisibility - overlayTarget) < 0.002f)
            {
                _overlayVisibility = overlayTarget;
            }

            if (Mathf.Abs(_overlayVisibility - overlayTarget) >= 0.002f)
            {
                _overlayVisibility = Mathf.Lerp(_overlayVisibility, overlayTarget, 1f - Mathf.Exp(-23f * dt));
                if (Mathf.Abs(_overlayVisibility - overlayTarget) < 0.002f)
                {
                    _overlayVisibility = overlayTarget;
                }
                float overlayEased = EaseOutCubic(_overlayVisibility);
                if (_overlayCanvasGroup != null)
                {
                    _overlayCanvasGroup.alpha = overlayEased;
                }
                if (_overlayRoot != null)
                {
                    RectTransform overlayRect = _overlayRoot.GetComponent<RectTransform>();
                    if (overlayRect != null)
                    {
                        overlayRect.localScale = Vector3.one * Mathf.Lerp(0.95f, 1f, overlayEased);
                    }
                }
                if (_blackout != null)
                {
                    // The blackout is switched on whenever the overlay is wanted or still fading.
                    // Its alpha of up to 0.94 overwrites the colour set at build time.
                    if (overlayWanted || _overlayVisibility > 0f)
                    {
                        _blackout!.gameObject.SetActive(true);
                    }
                    _blackout.color = new Color(0f, 0f, 0f, 0.94f * overlayEased);
                }
            }

            if (!_overlayTargetVisible && _overlayVisibility <= 0f)
            {
                if (_overlayRoot != null)
                {
                    _overlayRoot.SetActive(false);
                }
                if (_blackout != null)
                {
                    _blackout!.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Called by DestroyCanvas. It clears the CanvasGroup references so UpdateMenuMotion
        /// returns early until a new canvas exists.
        /// </summary>
        private static void ResetMenuMotion()
        {
            _rootCanvasGroup = null;
            _overlayCanvasGroup = null;
            _menuVisibility = 0f;
            _menuTargetVisible = false;
            _overlayVisibility = 0f;
            _overlayTargetVisible = false;
            _lastMotionState = MedicalMenuState.Hidden;
        }

        private static float EaseOutCubic(float value)
        {
            // The input is clamped to 0..1. Example: 0.5 gives 1 - 0.5^3 = 0.875, so most of the
            // visible change happens early.
            value = Mathf.Clamp01(value);
            float inverse = 1f - value;
            return 1f - inverse * inverse * inverse;
        }

        private static void EnsurePointerVisuals()
        {
            if (_laserRoot != null)
            {
                return;
            }

            // The laser canvas has unit scale, so its sizes are in metres. The 1x0.004 beam is
            // resized to the ray length each frame.
            _laserRoot = new GameObject("GalriBexMedicalLaser");
            _laserRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Canvas canvas = _laserRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 619;
            RectTransform beamRect = _laserRoot.GetComponent<RectTransform>();
            beamRect.sizeDelta = Vector2.one;
            beamRect.localScale = Vector3.one;

            GameObject beamObject = new GameObject("Beam");
            beamObject.transform.SetParent(_laserRoot.transform, false);
            _laserBeam = beamObject.AddComponent<UIRawImage>();
            _laserBeam.texture = Texture2D.whiteTexture;
            _laserBeam.raycastTarget = false;
            _laserBeam.rectTransform.sizeDelta = new Vector2(1f, BeamThicknessMeters);
            _laserRoot.SetActive(false);
        }

        private static void SetPointerVisible(bool visible)
        {
            // The active flag is only touched when it differs, and hiding the laser always hides
            // the reticle too.
            if (_laserRoot != null && _laserRoot.activeSelf != visible)
            {
                _laserRoot.SetActive(visible);
            }

            if (!visible)
            {
                SetReticleVisible(false);
            }
        }

        private static void SetReticleVisible(bool visible)
        {
            if (_reticle != null && _reticle.gameObject.activeSelf != visible)
            {
                _reticle.gameObject.SetActive(visible);
            }
        }

        private static void DrawPointer(Vector3 origin, Vector3 world, Vector2 point, bool onMenu)
        {
            EnsurePointerVisuals();
            if (_laserRoot == null || _laserBeam == null)
            {
                return;
            }

            SetPointerVisible(true);
            Vector3 delta = world - origin;
            float length = delta.magnitude;
            // A hit under 2 cm from the hand draws nothing.
            if (length < 0.02f)
            {
                SetPointerVisible(false);
                return;
            }

            Vector3 direction = delta / length;
            // The beam is shortened by BeamShortenMeters but never below 1 cm, and it is centred
            // on its drawn half-length.
            float drawn = Mathf.Max(0.01f, length - BeamShortenMeters);
            Vector3 center = origin + direction * (drawn * 0.5f);

            Vector3 up = Vector3.up;
            Camera camera = GalriBexPlayer.MainCamera;
            if (camera)
            {
                Vector3 toCamera = camera.transform.position - center;
                if (toCamera.sqrMagnitude > 0.000001f)
                {
                    up = toCamera.normalized;
                }
            }

            // side is perpendicular to both the ray and the view direction, with world right as a
            // fallback when the two are parallel. beamUp = direction x side then lies in the plane
            // of the ray and the camera direction.
            Vector3 side = Vector3.Cross(direction, up);
            if (side.sqrMagnitude < 0.000001f)
            {
                side = Vector3.Cross(direction, Vector3.right);
            }
            side.Normalize();
            Vector3 beamUp = Vector3.Cross(direction, side);

            _laserRoot.transform.position = center;
            // the beam's X axis runs along the ray
            _laserRoot.transform.rotation = Quaternion.LookRotation(beamUp, side);
            _laserBeam.rectTransform.sizeDelta = new Vector2(drawn, BeamThicknessMeters);

            Color accent = AccentColor;
            // The beam is bright when the hit lands within the 404-unit menu radius and faint
            // outside it.
            _laserBeam.color = new Color(accent.r, accent.g, accent.b, onMenu ? 0.85f : 0.35f);

            SetReticleVisible(onMenu);
            if (onMenu && _reticle != null)
            {
                // The reticle lives on the menu canvas, so the local hit point in canvas units
                // places it directly.
                _reticle.rectTransform.anchoredPosition = point;
                _reticle.color = new Color(1f, 1f, 1f, 0.95f);
            }
        }

        private static void DestroyPointerVisuals()
        {
            if (_laserRoot != null)
            {
                UnityEngine.Object.Destroy(_laserRoot);
            }

            // The reticle reference is dropped here even though it belongs to the menu canvas;
            // DestroyCanvas calls this right after destroying _root.
            _laserRoot = null;
            _laserBeam = null;
            _reticle = null;
        }

        // ---- readouts at 15 Hz (QM5) ------------------------------------------------------------

        // Repaints every frame; the detailed readouts refresh on the 15 Hz heartbeat.
        private static void Refresh()
        {
            if (_root == null)
            {
                return;
            }

            // A null remote means the patient is the local player or no teammate is selected; each
            // readout below reads its data through MedicalTargeting with that value.
            FusionSyncPeer remote = MedicalTargeting.GetSelectedRemotePatient();
            Color accent = AccentColor;

            // Visibility and accent are applied before the state switch, so each state's painter
            // works on the right set of shown objects.
            ApplyStateVisibility();
            ApplyAccent(accent);

            // Due at most every 1/15 s. Only RefreshRing uses the flag; the overlay painters and
            // ECG run every frame.
            bool readoutsDue = GalriBexClock.Now >= _nextReadoutAt;
            if (readoutsDue)
            {
                _nextReadoutAt = GalriBexClock.Now + ReadoutIntervalSeconds;
            }

            switch (_state)
            {
                case MedicalMenuState.Ring:
                    RefreshRing(remote, accent, readoutsDue);
                    break;
                case MedicalMenuState.Treating:
                    RefreshTreating();
                    break;
                case MedicalMenuState.Cpr:
                    RefreshCpr(remote);
                    break;
                case MedicalMenuState.Success:
                    RefreshSuccess();
                    break;
            }

            // Runs in every state, but UpdateEcg returns while the ECG root is inactive, that is
            // outside Ring and Cpr.
            UpdateEcg(remote);
        }

        private static void ApplyStateVisibility()
        {
            // Only state changes do work here. Per-frame colour and text changes are left to the
            // painters.
            if (_appliedVisualState == _state)
            {
                return;
            }

            _appliedVisualState = _state;
            bool showRing = _state == MedicalMenuState.Ring;
            bool showOverlay = _state == MedicalMenuState.Treating || _state == MedicalMenuState.Cpr ||
                               _state == MedicalMenuState.Success;
            bool cprMode = _state == MedicalMenuState.Cpr;

            SetSlotsVisible(showRing);

            if (_innerContent != null)
            {
                _innerContent!.SetActive(showRing);
            }

            // Overlay and blackout are only ever switched on here. Switching them off is left to
            // UpdateMenuMotion once the fade completes.
            if (_blackout != null)
            {
                if (showOverlay)
                {
                    _blackout!.gameObject.SetActive(true);
                }
            }

            if (_overlayRoot != null && showOverlay)
            {
                _overlayRoot.SetActive(true);
            }

            if (_successIcon != null)
            {
                _successIcon.gameObject.SetActive(_state == MedicalMenuState.Success);
            }

            if (_ecgRoot != null)
            {
                _ecgRoot!.SetActive(showRing || cprMode);
                RectTransform ecgRect = _ecgRoot.GetComponent<RectTransform>();
                if (ecgRect != null)
                {
                    // In CPR the ECG moves up to y = 20 at 1.55x scale as the centrepiece of the
                    // overlay; in the ring it sits at y = -150.
                    ecgRect.anchoredPosition = cprMode ? new Vector2(0f, 20f) : new Vector2(0f, -150f);
                    ecgRect.localScale = Vector3.one * (cprMode ? 1.55f : 1f);
                }
            }

            foreach (UIRawImage divider in _dividers)
            {
                if (divider != null)
                {
                    divider!.gameObject.SetActive(showRing);
                }
            }

            if (_innerOutline != null)
            {
                _innerOutline!.gameObject.SetActive(showRing);
            }
        }

        private static void SetSlotsVisible(bool visible)
        {
            foreach (RingSlot slot in _slots)
            {
                if (slot.Highlight != null)
                {
                    slot.Highlight.gameObject.SetActive(visible);
                }

                if (slot.Icon != null)
                {
                    slot.Icon.gameObject.SetActive(visible);
                }

                if (slot.Label != null)
                {
                    slot.Label.gameObject.SetActive(visible);
                }

                if (slot.Count != null)
                {
                    slot.Count.gameObject.SetActive(visible);
                }
            }
        }

        private static void ApplyAccent(Color accent)
        {
            // The key changes only when IsTreatingRemote flips. The outlines and dividers get
            // fixed grey here, and only the patient text takes the accent.
            int key = MedicalTargeting.IsTreatingRemote ? 1 : 0;
            if (_appliedAccentKey == key)
            {
                return;
            }

            _appliedAccentKey = key;
            if (_outerOutline != null)
            {
                _outerOutline!.color = WithAlpha(DashboardTheme.OutlineGray, 0.85f);
            }

            if (_innerOutline != null)
            {
                _innerOutline!.color = WithAlpha(DashboardTheme.OutlineGray, 0.7f);
            }

            if (_patientText != null)
            {
                _patientText!.color = accent;
            }

            Color dividerColor = WithAlpha(DashboardTheme.OutlineGray, 0.65f);
            foreach (UIRawImage divider in _dividers)
            {
                if (divider != null)
                {
                    divider!.color = dividerColor;
                }
            }
        }

        // Slot highlights and the patient chip outline repaint every frame; the chip text,
        // diagram, readouts and slot supply counts repaint at 15 Hz (QM5).
        private static void RefreshRing(FusionSyncPeer remote, Color accent, bool readouts)
        {
            // A fill of 0 hides every progress segment while the ring is showing.
            SetProgressRing(0f, RingGreen);
            RefreshSlotHighlights();

            if (_patientChipOutline != null)
            {
                // The chip outline follows hover every frame, white when hovered, instead of
                // waiting for the 15 Hz readouts.
                _patientChipOutline!.color = _patientChipHovered ? DashboardTheme.TextWhite : accent;
            }

            if (!readouts)
            {
                return;
            }

            RefreshPatientChip(remote, accent);
            RefreshDiagram(remote, accent);
            RefreshReadouts(remote);
            RefreshSlotContent(remote);
        }

        private static void RefreshPatientChip(FusionSyncPeer remote, Color accent)
        {
            if (_patientText == null)
            {
                return;
            }

            string name = CoreUi.UiFormat.Literal(MedicalTargeting.GetPatientLabel());
            // The small trailing marker appears only when MedicalTargeting reports at least one
            // nearby patient to cycle to.
            string hint = MedicalTargeting.GetNearbyPatients().Count > 0 ? "  <size=80%>></size>" : "";
            _patientText.text = LocalizationModule.T(remote == null
                ? "TREATING  <b>" + name + "</b>" + hint
                : "TREATING  <b>" + name + "</b>  <size=75%>(TEAMMATE)</size>" + hint);

            _patientText.color = accent;
            if (_patientChip != null)
            {
                _patientChip!.color = WithAlpha(DashboardTheme.ButtonBrown, 0.96f);
            }
        }

        private static void RefreshDiagram(FusionSyncPeer remote, Color accent)
        {
            MedicalBodyRegion selected = MedicalTargeting.SelectedRegion;
            foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
            {
                if (!_regions.TryGetValue(region, out DiagramRegion widget))
                {
                    continue;
                }

                MedicalRegionVital vital = MedicalTargeting.GetRegionVital(remote, region);
                // Unknown vitals use the unknown colour at half alpha; known ones use the colour
                // band from HealthColor.
                Color state = vital.Known ? HealthColor(vital.Integrity) : DashboardTheme.HealthUnknown;
                bool isSelected = region == selected;

                // part fill carries the state color; the selection box tints the selected region
                if (widget.Part != null)
                {
                    widget.Part!.color = new Color(state.r, state.g, state.b, vital.Known ? 0.92f : 0.5f);
                }

                if (widget.PartSelection != null)
                {
                    widget.PartSelection!.SetActive(isSelected);
                    UIRawImage selectionImage = widget.PartSelection!.GetComponent<UIRawImage>();
                    if (selectionImage != null)
                    {
                        selectionImage!.color = new Color(accent.r, accent.g, accent.b, 0.55f);
                    }
                }

                // tag outline, fill and name follow the selection
                if (widget.TagOutline != null)
                {
                    widget.TagOutline!.color = isSelected ? accent : DashboardTheme.OutlineGray;
                }

                if (widget.TagFill != null)
                {
                    widget.TagFill!.color = isSelected
                        ? new Color(accent.r * 0.3f, accent.g * 0.3f, accent.b * 0.3f, 0.7f)
                        : WithAlpha(DashboardTheme.ButtonBrown, 0.94f);
                }

                if (widget.NameText != null)
                {
                    widget.NameText!.color = isSelected ? accent : DashboardTheme.TextWhite;
                }

                if (widget.ValueText != null)
                {
                    widget.ValueText!.text = LocalizationModule.T(vital.Known
                        ? $"{Mathf.RoundToInt(vital.Integrity * 100f)}%{(vital.Bleeding ? "*" : "")}"
                        : "--");
                    // Bleeding overrides the colour even for unknown vitals; otherwise the value
                    // takes the health colour, or dim grey when unknown.
                    widget.ValueText!.color = vital.Bleeding ? DashboardTheme.HealthBleed : vital.Known
                        ? state
                        : DashboardTheme.TextDim;
                }

                // health bar: grows left->right with integrity, colored by vital state
                if (widget.BarFill != null)
                {
                    // Example: integrity 0.5 gives fill 44 units. The offset -(88 - 44) / 2 = -22
                    // moves it left so it grows from the track's left edge. The bar is hidden at 1
                    // unit or less, that is below about 1.1% integrity.
                    float fill = widget.BarTrack * (vital.Known ? Mathf.Clamp01(vital.Integrity) : 0f);
                    widget.BarFill.enabled = fill > 1f;
                    Color bar = vital.Bleeding ? DashboardTheme.HealthBleed : state;
                    widget.BarFill.color = new Color(bar.r, bar.g, bar.b, 0.95f);
                    RectTransform barRect = widget.BarFill.rectTransform;
                    barRect.sizeDelta = new Vector2(fill, 5f);
                    barRect.anchoredPosition = widget.TagCenter + new Vector2(-(widget.BarTrack - fill) * 0.5f, -7f);
                }
            }
        }

        private static void RefreshReadouts(FusionSyncPeer remote)
        {
            MedicalBodyRegion region = MedicalTargeting.SelectedRegion;
            MedicalRegionVital vital = MedicalTargeting.GetRegionVital(remote, region);

            if (_regionDetailText != null)
            {
                // Integrity is shown as a rounded percent, trauma with no decimals and the wound
                // count as an integer; unknown vitals show just the name and no data.
                _regionDetailText.text = LocalizationModule.T(vital.Known
                    ? $"<b>{MedicalEnumExtensions.DisplayName(region).ToUpperInvariant()}  {Mathf.RoundToInt(vital.Integrity * 100f)}%</b>" +
                      (vital.Bleeding ? "   <color=#D76565><b>BLEEDING</b></color>" : "") +
                      $"\nTrauma {vital.Trauma:0}   ·   Wounds {vital.Wounds}"
                    : "<b>" + MedicalEnumExtensions.DisplayName(region).ToUpperInvariant() + "</b>   no data");
            }

            if (_vitalsText != null)
            {
                float integrity = MedicalTargeting.GetOverallIntegrity(remote, out bool known);
                string percent = known ? $"{Mathf.RoundToInt(integrity * 100f)}%" : "--";
                MedicalState state = MedicalTargeting.GetPatientState(remote);
                float bloodLoss = MedicalTargeting.GetPatientBloodLoss(remote);
                _vitalsText.text = LocalizationModule.T($"OVERALL <b>{percent}</b> · <b>{MedicalEnumExtensions.DisplayName(state).ToUpperInvariant()}</b> · BLOOD LOSS {bloodLoss:0}%");
            }

            if (_feedbackText != null)
            {
                // Feedback shows only while it is non-blank and younger than 4.5 s; otherwise the
                // line is emptied.
                bool feedbackLive = !string.IsNullOrWhiteSpace(_feedback) && GalriBexClock.Now < _feedbackUntil;
                _feedbackText.text = LocalizationModule.T(feedbackLive ? _feedback : "");
            }
        }

        private static void RefreshSlotContent(FusionSyncPeer remote)
        {
            foreach (RingSlot slot in _slots)
            {
                // Close is always available. Each option's availability is refreshed at 15 Hz and
                // drives both the count colour here and the slot tint in RefreshSlotHighlights.
                slot.Available = slot.IsClose || IsSlotAvailable(slot.Option, remote);
                if (slot.Count != null)
                {
                    slot.Count.text = LocalizationModule.T(MedicalTreatmentCatalog.FormatSupply(slot.Option));
                    slot.Count.color = slot.Available ? DashboardTheme.TextDim : DashboardTheme.HealthCrit;
                }
            }
        }

        private static bool IsSlotAvailable(MedicalTreatmentOption option, FusionSyncPeer remote)
        {
            if (option == null)
            {
                return false;
            }

            MedicalState state = MedicalTargeting.GetPatientState(remote);
            // A CPR option is available only for a remote teammate who is incapacitated, never for
            // yourself. All other options go through the dead or respawning check and the supply
            // check.
            if (option.IsInteractiveCpr)
            {
                // CPR is only offered for an incapacitated teammate
                return remote != null && state == MedicalState.Incapacitated;
            }

            if (state == MedicalState.Dead || state == MedicalState.Respawning)
            {
                return false;
            }

            // The reason output from the supply check is discarded; the slot only shows as dimmed.
            return MedicalModule.CanUseTreatmentSupply(option.Treatment, out _);
        }

        private static void RefreshSlotHighlights()
        {
            Color accent = AccentColor;
            foreach (RingSlot slot in _slots)
            {
                // Unavailable slots still accept presses. The dimming is visual only, and the
                // start call reports any refusal as feedback.
                Color iconColor = slot.IsClose || slot.Available
                    ? DashboardTheme.TextWhite
                    : WithAlpha(DashboardTheme.TextDim, 0.42f);

                if (slot.Icon != null)
                {
                    slot.Icon!.color = slot.Hovered ? DashboardTheme.TextWhite : iconColor;
                }

                if (slot.Label != null)
                {
                    slot.Label!.color = slot.Hovered ? DashboardTheme.TextWhite : iconColor;
                }

                if (slot.Highlight != null)
                {
                    Color highlight = slot.IsClose ? DashboardTheme.HealthCrit : accent;
                    // A hovered slot gets its highlight at 34% alpha: red for Close, the accent
                    // for the rest. Otherwise a brown fill shows, weaker when unavailable.
                    slot.Highlight!.color = slot.Hovered
                        ? new Color(highlight.r, highlight.g, highlight.b, 0.34f)
                        : WithAlpha(DashboardTheme.ButtonBrown, slot.Available ? 0.45f : 0.16f);
                }
            }
        }

        // progress ring and labels over the blacked-out ring while a treatment runs
        private static void RefreshTreating()
        {
            MedicalTreatmentRun run = MedicalTreatmentRunner.Active;
            // The state can be Treating for a frame or more after the run has ended, and then
            // nothing is repainted.
            if (run == null)
            {
                return;
            }

            // The lit segment count falls as the treatment progresses, so the ring starts full and
            // empties clockwise from twelve.
            SetProgressRing(1f - run.Progress01, RingGreen);

            if (_overlayTitle != null)
            {
                _overlayTitle!.text = LocalizationModule.T("APPLYING <b>" + run.Option.Label + "</b>");
                _overlayTitle!.color = DashboardTheme.TextWhite;
            }

            if (_overlaySubtitle != null)
            {
                // Region treatments name the region. Others name the patient, or YOURSELF for a
                // self treatment.
                _overlaySubtitle!.text = LocalizationModule.T(run.Option.UsesRegion
                    ? "TO <b>" + run.RegionLabel.ToUpperInvariant() + "</b>"
                    : "TO <b>" + (run.IsSelf ? "YOURSELF" : run.PatientName.ToUpperInvariant()) + "</b>");
                _overlaySubtitle!.color = AccentColor;
            }

            if (_overlayTimer != null)
            {
                _overlayTimer!.text = LocalizationModule.T($"{run.Remaining:0.0}s LEFT");
                _overlayTimer!.color = RingGreen;
            }

            if (_overlayHint != null)
            {
                _overlayHint!.text = LocalizationModule.T(run.IsSelf
                    ? "HOLD STILL"
                    : "PATIENT: " + run.PatientName.ToUpperInvariant() + "   |   HOLD STILL");
                _overlayHint!.color = DashboardTheme.TextDim;
            }
        }

        // CPR overlay: remaining time ring, patient, compression count and the session's prompt.
        private static void RefreshCpr(FusionSyncPeer remote)
        {
            // The CPR ring shows the remaining share of the session, so it empties as time passes.
            SetProgressRing(MedicalCprSession.Remaining01, RingGreen);
            if (_overlayTitle != null)
            {
                _overlayTitle!.text = LocalizationModule.T("<b>CPR</b>");
                _overlayTitle!.color = DashboardTheme.TextWhite;
            }

            if (_overlaySubtitle != null)
            {
                _overlaySubtitle!.text = LocalizationModule.T(MedicalCprSession.PatientName.ToUpperInvariant());
                _overlaySubtitle!.color = RemoteBlue;
            }

            if (_overlayTimer != null)
            {
                _overlayTimer!.text = LocalizationModule.T($"{MedicalCprSession.Compressions} / 10");
                // Text turns green while the hands are on the chest and the warning colour
                // otherwise; the hint line below follows the same condition.
                _overlayTimer!.color = MedicalCprSession.HandsOnChest ? RingGreen : DashboardTheme.HealthWarn;
            }

            if (_overlayHint != null)
            {
                _overlayHint!.text = LocalizationModule.T(MedicalCprSession.DescribePrompt() + "   |   " + MedicalCprSession.DescribeRate());
                _overlayHint!.color = MedicalCprSession.HandsOnChest
                    ? DashboardTheme.TextDim
                    : DashboardTheme.HealthWarn;
            }
        }

        private static void RefreshSuccess()
        {
            // the check and ring pop in, hold, then fade out over the last part of SuccessSeconds
            float progress = Mathf.Clamp01((GalriBexClock.Now - _successStartedAt) / SuccessSeconds);
            float ringProgress = Mathf.Clamp01(progress / 0.45f);
            float fade = 1f - Mathf.Clamp01((progress - 0.7f) / 0.3f);
            SetProgressRing(ringProgress, new Color(RingGreen.r, RingGreen.g, RingGreen.b, fade));

            if (_successIcon != null)
            {
                float pop = Mathf.Clamp01(progress / 0.3f);
                // An ease-out from 0.4x to 1x scale. Example: pop 0.5 gives 0.4 + 0.6 * 0.75 =
                // 0.85.
                float eased = Mathf.Lerp(0.4f, 1.0f, 1f - (1f - pop) * (1f - pop));
                _successIcon!.rectTransform.localScale = Vector3.one * eased;
                _successIcon!.color = new Color(RingGreen.r, RingGreen.g, RingGreen.b, fade);
            }

            if (_overlayTitle != null)
            {
                _overlayTitle!.text = LocalizationModule.T("<b>APPLIED</b>");
                _overlayTitle!.color = new Color(RingGreen.r, RingGreen.g, RingGreen.b, fade);
            }

            if (_overlaySubtitle != null)
            {
                // The subtitle repeats the latest feedback, which OnTreatmentCompleted or the
                // networked result set just before the success began.
                _overlaySubtitle!.text = LocalizationModule.T(_feedback ?? "");
                _overlaySubtitle!.color = new Color(1f, 1f, 1f, fade * 0.85f);
            }

            if (_overlayTimer != null)
            {
                _overlayTimer!.text = LocalizationModule.T("");
            }

            if (_overlayHint != null)
            {
                _overlayHint!.text = LocalizationModule.T("");
            }
        }

        // Lights the first `fill01` share of the 72 progress segments, starting at twelve o'clock.
        private static void SetProgressRing(float fill01, Color color)
        {
            // Example: fill 0.5 gives round(36) = 36, lighting segments 0..35 from twelve
            // clockwise to six. Colours are written only for lit segments.
            int lit = Mathf.RoundToInt(Mathf.Clamp01(fill01) * ProgressSegmentCount);
            for (int i = 0; i < _progressSegments.Count; i++)
            {
                UIRawImage segment = _progressSegments[i];
                if (segment == null)
                {
                    continue;
                }
                bool on = i < lit;
                if (segment!.gameObject.activeSelf != on)
                {
                    segment!.gameObject.SetActive(on);
                }
                if (on)
                {
                    segment!.color = color;
                }
            }
        }

        // scrolling ECG trace with the bpm on top
        private static void UpdateEcg(FusionSyncPeer remote)
        {
            // Sampling pauses while the ECG is hidden, so a reopened strip continues from where it
            // stopped.
            if (_ecgRoot == null || !_ecgRoot!.activeSelf)
            {
                return;
            }

            MedicalState state = MedicalTargeting.GetPatientState(remote);
            // Heart rate comes from the patient's state, blood loss, trauma and bleeding, and the
            // amplitude from the rate and state; a non-positive amplitude draws a flat line.
            float bpm = MedicalVitals.GetBpm(state, MedicalTargeting.GetPatientBloodLoss(remote), MedicalTargeting.GetPatientTrauma(remote), MedicalTargeting.GetPatientBleeding(remote));
            float amplitude = MedicalVitals.TraceAmplitude(bpm, state);

            AdvanceEcgSamples(bpm, amplitude);
            DrawEcg(bpm);
        }

        private static void AdvanceEcgSamples(float bpm, float amplitude)
        {
            // Each sample takes sweep = 2.6 / 71 ≈ 0.0366 s and advances the phase by sweep * bpm
            // / 60 beats. At 60 bpm that is about 0.037 beats, roughly 27 samples per beat.
            float sweep = EcgWindowSeconds / (EcgSampleCount - 1);
            _ecgAccum += GalriBexClock.Delta;
            int guard = 0;
            // Samples shift left and the newest lands at the right end. The guard stops a long
            // frame after 72 shifts, enough to refill the whole strip.
            while (_ecgAccum >= sweep && guard++ < EcgSampleCount)
            {
                _ecgAccum -= sweep;
                _ecgPhase += sweep * bpm / 60f;
                for (int i = 0; i < EcgSampleCount - 1; i++)
                {
                    _ecgSamples[i] = _ecgSamples[i + 1];
                }

                _ecgSamples[EcgSampleCount - 1] = amplitude <= 0f
                    ? 0f
                    : MedicalVitals.Waveform(_ecgPhase) * amplitude;
            }

            // Time left over beyond one sample after the guard is discarded, so a hitch does not
            // spread into following frames.
            if (_ecgAccum > sweep)
            {
                _ecgAccum = 0f;
            }
        }

        private static void DrawEcg(float bpm)
        {
            Color traceColor = MedicalVitals.BpmColor(bpm);
            if (_bpmText != null)
            {
                _bpmText!.text = LocalizationModule.T(MedicalVitals.FormatBpm(bpm));
                _bpmText!.color = traceColor;
            }

            // Step = 292 / 71 ≈ 4.11 units. A sample of 1 rises 32 * 0.46 = 14.72 units, keeping a
            // full-scale trace just inside the 32-unit height.
            float step = EcgWidth / (EcgSampleCount - 1);
            float scaleUnits = EcgHeight * 0.46f;
            float thickness = 2.6f;
            for (int i = 0; i < _ecgSegments.Count; i++)
            {
                UIRawImage segment = _ecgSegments[i];
                if (segment == null)
                {
                    continue;
                }
                Vector2 from = new Vector2(-EcgWidth * 0.5f + i * step, _ecgSamples[i] * scaleUnits);
                Vector2 to = new Vector2(-EcgWidth * 0.5f + (i + 1) * step, _ecgSamples[i + 1] * scaleUnits);
                Vector2 delta = to - from;
                // Each segment is stretched 0.8 units past its length, and never shorter than 1,
                // so joints between steep segments show no gaps.
                float length = Mathf.Max(delta.magnitude, 1f);

                RectTransform rect = segment.rectTransform;
                rect.sizeDelta = new Vector2(length + 0.8f, thickness);
                rect.anchoredPosition = (from + to) * 0.5f;
                rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
                segment.color = traceColor;
            }
        }

        private static Color HealthColor(float integrity)
        {
            // Bands: 0.75 and above is good, 0.40 up to 0.75 is warn, below 0.40 is critical.
            if (integrity >= 0.75f)
            {
                return DashboardTheme.HealthGood;
            }

            return integrity >= 0.40f ? DashboardTheme.HealthWarn : DashboardTheme.HealthCrit;
        }

        // ---- state ------------------------------------------------------------------------------

        private static readonly Vector2 FigureCenter = new Vector2(0f, 40f);
        /// <summary>
        /// Shared by the chip build and the chip hit test, so the drawn chip and its clickable box
        /// stay in step.
        /// </summary>
        private static readonly Vector2 PatientChipCenter = new Vector2(0f, 196f);
        private static readonly Vector2 PatientChipSize = new Vector2(240f, 32f);

        /// <summary>
        /// The single state read by IsOpen, the anchor choice, pointer gating, visibility and
        /// repaint.
        /// </summary>
        private static MedicalMenuState _state = MedicalMenuState.Hidden;

        private static readonly List<RingSlot> _slots = new List<RingSlot>();
        private static readonly Dictionary<MedicalBodyRegion, DiagramRegion> _regions =
            new Dictionary<MedicalBodyRegion, DiagramRegion>();
        private static readonly List<UIRawImage> _dividers = new List<UIRawImage>();
        private static readonly List<UIRawImage> _progressSegments = new List<UIRawImage>();
        /// <summary>
        /// Edge-trigger flag for the chip: cleared on a fired press and set again when the pointer
        /// leaves the chip.
        /// </summary>
        private static bool _patientChipArmed = true;

        private static readonly List<UIRawImage> _ecgSegments = new List<UIRawImage>();
        /// <summary>
        /// The field is sized here too, so the sample array exists before any build; BuildEcg
        /// replaces it with a fresh zeroed array.
        /// </summary>
        private static float[] _ecgSamples = new float[EcgSampleCount];

        private static string _feedback = "";
        /// <summary>
        /// -1 means no success timer is running. AdvanceState's Treating and Cpr cases check it to
        /// hold their state while a success is pending.
        /// </summary>
        private static float _successStartedAt = -1f;
        private static readonly Color RemoteBlue = DashboardTheme.MedicalRemote;
        private static readonly Color RingGreen = DashboardTheme.HealthGood;

        // motion state: the menu state the overlay motion last saw
        private static MedicalMenuState _lastMotionState = MedicalMenuState.Hidden;
        private static MedicalMenuState _appliedVisualState = MedicalMenuState.Hidden;
        private static int _appliedAccentKey = -1; // -1 never applied; re-tint only on accent change

        // per-slot bundle
        private sealed class RingSlot
        {
            /// <summary>
            /// Option is null only for the Close slot. CenterAngle and HalfAngle are in the 0..360
            /// canvas convention of PolarPosition. Armed, Hovered and Available are written each
            /// frame by the pointer and refresh code.
            /// </summary>
            internal MedicalTreatmentOption Option;
            internal bool IsClose;
            internal float CenterAngle;
            internal float HalfAngle;
            internal UIRawImage Highlight;
            internal UIRawImage Icon;
            internal TextMeshProUGUI Label;
            internal TextMeshProUGUI Count;
            internal bool Hovered;
            internal bool Armed = true;
            internal bool Available = true;
        }

        // per-body-region widget bundle
        private sealed class DiagramRegion
        {
            /// <summary>
            /// One set of objects per body region. TagCenter and TagSize feed the hit test,
            /// BarTrack (88) is the full bar width, and Armed is the edge-trigger flag for pressing
            /// the tag.
            /// </summary>
            internal MedicalBodyRegion Region;
            internal UIRawImage Part;
            internal GameObject PartSelection;
            internal UIRawImage TagFill;      // tag fill
            internal UIRawImage TagOutline;   // tag outline
            internal TextMeshProUGUI NameText; // region short name
            internal TextMeshProUGUI ValueText; // integrity percent
            internal UIRawImage BarFill;      // thin health bar inside the tag
            internal Vector2 TagCenter;
            internal Vector2 TagSize;
            internal float BarTrack;
            internal bool Armed = true;
        }
    }
}
