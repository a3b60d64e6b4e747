/*
 * Turns face-button state into a single "open the medical menu" signal for the binding the player
 * chose, which is stored in MelonPreferences. Init loads or migrates the saved binding.
 * FiredThisFrame is polled each frame and hands off to the poller for the current binding; a
 * shared cooldown and RecordFired logging sit between a detected press and a true result.
 * ReadHardwareFaceButtons, the default behind the ReadFaceButtons delegate, ORs the game's
 * controller and the Unity XR device into InputSource flags, so logs can tell which path saw a
 * press. Controller-family detection only picks button labels and XR usages. OnSceneReady clears
 * all timing and retry state and runs after scene loads and binding changes.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    /// <summary>
    /// Decides when the player asked for the medical quick menu, from a configurable controller binding.
    /// </summary>
    /// <remarks>
    /// Buttons are read from the game's own controller and from Unity XR; the controller family is detected
    /// from the live XR devices, falling back to the loaded runtime, and only changes the button labels.
    /// </remarks>
    internal static partial class MedicalQuickMenuBinding
    {

        /// <summary>
        /// Flags for the sources behind the most recent accepted fire; Game | Xr when both saw it.
        /// </summary>
        internal static MedicalQuickMenuBinding.InputSource LastFiredSource { get; private set; }

        internal static void Init()
        {
            // Until this runs, _pBinding is null, so CycleBinding changes stay in memory only.
            _prefs = MelonPreferences.CreateCategory("GalriBex_MedicalQuickMenu");
            _pBinding = _prefs.CreateEntry("Binding", (int)Binding);
            _pBindingRevision = _prefs.CreateEntry("BindingRevision", 0);

            // A newly created entry defaults to revision 0, so first-time users also take this
            // branch and get the default binding written out.
            if (_pBindingRevision.Value < BindingRevision)
            {
                // Saves from an older revision reset once to the default binding.
                Binding = MedicalMenuBinding.LeftLowerPress;
                _pBindingRevision.Value = BindingRevision;
                _pBinding.Value = (int)Binding;
                _prefs.SaveToFile(false);
                return;
            }

            // Stored integers outside the enum are ignored and the current Binding is kept,
            // without rewriting the file.
            int stored = _pBinding.Value;
            if (Enum.IsDefined(typeof(MedicalMenuBinding), stored))
                Binding = (MedicalMenuBinding)stored;
            // Stick click is no longer offered; fall back to the default.
            if (Binding == MedicalMenuBinding.LeftStickClick)
            {
                Binding = MedicalMenuBinding.LeftLowerPress;
                _pBinding.Value = (int)Binding;
                _prefs.SaveToFile(false);
            }
        }

        /// <summary>
        /// Cycles the medical menu binding to the next of the four selectable bindings.
        /// </summary>
        internal static void CycleBinding()
        {
            // Cycle order: LeftLowerPress, LeftFaceChord, RightFaceChord, LeftLowerHold, then
            // back. LeftStickClick or any other value restarts at LeftLowerPress.
            Binding = Binding switch
            {
                MedicalMenuBinding.LeftLowerPress => MedicalMenuBinding.LeftFaceChord,
                MedicalMenuBinding.LeftFaceChord => MedicalMenuBinding.RightFaceChord,
                MedicalMenuBinding.RightFaceChord => MedicalMenuBinding.LeftLowerHold,
                MedicalMenuBinding.LeftLowerHold => MedicalMenuBinding.LeftLowerPress,
                _ => MedicalMenuBinding.LeftLowerPress,
            };

            // Before Init there is no entry, so the new choice applies only in memory.
            if (_pBinding != null)
            {
                _pBinding.Value = (int)Binding;
                _prefs?.SaveToFile(false);
            }

            // Re-press and chord timing do not carry across a binding change: the player is mid-gesture
            // toward the new binding and an inherited half-press would either fire late or not at all.
            OnSceneReady();
            MelonLogger.Msg("[MedicalQuickMenu] Binding set to " + DescribeBinding());
        }

        internal static void OnSceneReady()
        {
            // Zero lets the next press fire at once. The -99 timestamps sit far enough in the past
            // that no stale window is open, and -1 marks no hold in progress.
            _nextAllowedFireTime = 0f;
            _leftLowerDownAt = _leftUpperDownAt = -99f;
            _rightLowerDownAt = _rightUpperDownAt = -99f;
            _leftChordConsumed = _rightChordConsumed = false;
            _leftHoldStartedAt = -1f;
            _leftHoldConsumed = false;
            _rightUpperWasHeld = _rightLowerWasHeld = _leftUpperWasHeld = _leftLowerWasHeld = false;
            // The snapshots shown by DescribeLiveButtons are reset to no buttons held.
            _lastLeft = _lastRight = default;
            // Restarts the per-scene cap on fire-source log lines.
            _sourceLogsThisScene = 0;
            // Retry the XR button read after a scene load.
            _xrReadFailed = false;
            _xrFailureLogged = false;
            _nextXrReadAt = 0f;
            // Forces Family to rescan XR devices on its next read.
            _familyResolved = false;
            _nextFamilyScanAt = 0f;
        }

        // Reads the face buttons through the game's own controller, with Unity XR as a second source.
        private static MedicalQuickMenuBinding.FaceButtons ReadHardwareFaceButtons(bool rightHand)
        {
            // Each button gathers flags: Game from the game's controller and Xr from Unity XR, so
            // a press seen by both yields Game | Xr.
            var lower = InputSource.None;
            var upper = InputSource.None;
            try
            {
                var controller = rightHand ? Player.RightController : Player.LeftController;
                if (controller != null)
                {
                    if (controller.GetAButton()) lower |= InputSource.Game;
                    if (controller.GetBButton()) upper |= InputSource.Game;
                }
            }
            catch
            {
                /* Controller may not be registered yet (early in scene load); fall through to XR. */
            }

            // XR is skipped entirely after a missing-API failure, and otherwise until the retry
            // time after a transient failure.
            if (!_xrReadFailed && GalriBexClock.Now >= _nextXrReadAt)
            {
                try
                {
                    var device = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(
                        rightHand ? UnityEngine.XR.XRNode.RightHand : UnityEngine.XR.XRNode.LeftHand);
                    if (device.isValid)
                    {
                        // The device's own name chooses the usage set. When that name is not
                        // recognised, the globally detected Family is used instead.
                        var family = Classify(device.name + " " + device.manufacturer);
                        bool menuOnly = HasNoFaceButtons(family == VrControllerFamily.Unknown ? Family : family);
                        // For families without A/B buttons, the lower button maps to the menu
                        // button and the upper to a touchpad click, matching the MENU + TRACKPAD
                        // labels from DescribeBinding.
                        var lowerUsage = menuOnly
                            ? UnityEngine.XR.CommonUsages.menuButton
                            : UnityEngine.XR.CommonUsages.primaryButton;
                        var upperUsage = menuOnly
                            ? UnityEngine.XR.CommonUsages.primary2DAxisClick
                            : UnityEngine.XR.CommonUsages.secondaryButton;
                        // TryGetFeatureValue returns false when the device lacks the usage, so an
                        // unsupported button reads as not pressed.
                        if (device.TryGetFeatureValue(lowerUsage, out bool selected) && selected)
                            lower |= InputSource.Xr;
                        if (device.TryGetFeatureValue(upperUsage, out bool other) && other)
                            upper |= InputSource.Xr;
                    }
                }
                catch (Exception exception)
                {
                    // A missing XR API stops the XR read until the next scene; any other failure retries
                    // after one second.
                    _xrReadFailed = exception is MissingMemberException
                        || exception is TypeLoadException
                        || exception is EntryPointNotFoundException
                        || exception is DllNotFoundException
                        || exception is NotSupportedException;
                    // Also set after a missing-API failure, but _xrReadFailed then blocks reads
                    // until OnSceneReady regardless.
                    _nextXrReadAt = GalriBexClock.Now + 1f;
                    // One warning per scene, because OnSceneReady clears this flag.
                    if (!_xrFailureLogged)
                    {
                        _xrFailureLogged = true;
                        MelonLogger.Warning("[MedicalQuickMenu] XR button read unavailable, using BONELAB input only: " + exception.Message
                            + "; retry=" + (_xrReadFailed ? "next level" : "one second"));
                    }
                }
            }

            return new MedicalQuickMenuBinding.FaceButtons(lower, upper);
        }

        internal static string DescribeLiveButtons()
        {
            // Filled dot when the source saw the button, hollow otherwise.
            static string Dot(InputSource s, InputSource bit) => (s & bit) != 0 ? "●" : "○";
            bool right = MenuOnRightHand;
            // Shows the hand the current binding uses; only RightFaceChord uses the right hand.
            var f = right ? _lastRight : _lastLeft;
            string lower = LowerFaceName(Family, right);
            string upper = UpperFaceName(Family, right);
            return $"{lower}: game {Dot(f.Lower, InputSource.Game)} xr {Dot(f.Lower, InputSource.Xr)}   {upper}: game {Dot(f.Upper, InputSource.Game)} xr {Dot(f.Upper, InputSource.Xr)}";
        }

        private static void RecordFired(InputSource source)
        {
            LastFiredSource = source;
            // LastFiredSource updates on every fire, but log lines stop after 12 per scene.
            if (_sourceLogsThisScene >= MaxSourceLogsPerScene)
                return;
            _sourceLogsThisScene++;
            // Game | Xr logs "game+xr", Xr alone logs "xr only", and anything else "game only".
            string path = source == (InputSource.Game | InputSource.Xr) ? "game+xr"
                : source == InputSource.Xr ? "xr only" : "game only";
            MelonLogger.Msg("[MedicalQuickMenu] Binding " + DescribeBinding() + " fired via " + path);
            // An Xr-only fire is also sent as a warning event, because the game's controller
            // missed a press that Unity XR saw.
            if (source == InputSource.Xr)
            {
                DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event(
                    "medical_ui", "binding_xr_only", "warning", DescribeBinding() + " | " + DescribeFamily() + " | BONELAB controller did not report the press");
            }
        }

        /// <summary>
        /// True on the frame the selected binding fires, subject to a shared repeat cooldown.
        /// </summary>
        internal static bool FiredThisFrame()
        {
            try
            {
                var source = Binding switch
                {
                    MedicalMenuBinding.LeftLowerPress => PollPress(),
                    MedicalMenuBinding.LeftFaceChord => PollChord(rightHand: false),
                    MedicalMenuBinding.RightFaceChord => PollChord(rightHand: true),
                    MedicalMenuBinding.LeftLowerHold => PollHold(),
                    MedicalMenuBinding.LeftStickClick => PollStickClick(),
                    _ => InputSource.None,
                };
                // A press detected during the cooldown is dropped, not deferred. PollHold has
                // already marked its hold consumed, so a hold that matures during the cooldown
                // does not fire later.
                if (source == InputSource.None)
                    return false;
                if (GalriBexClock.Now < _nextAllowedFireTime)
                    return false;

                // Example: a fire at 10.00s blocks further fires until 10.45s, whichever binding
                // is polled.
                _nextAllowedFireTime = GalriBexClock.Now + RepeatCooldownSeconds;
                RecordFired(source);
                return true;
            }
            catch
            {
                // Any exception from polling or logging counts as not fired and does not reach the
                // caller.
                return false;
            }
        }

        /// <summary>True once the left lower face button has been held continuously for the configured duration.</summary>
        private static InputSource PollHold()
        {
            // Reads only the left hand; the press outputs are discarded because this binding works
            // from the held state.
            var now = Read(false, out _, out _);
            if (!now.LowerHeld)
            {
                _leftHoldStartedAt = -1f;
                _leftHoldConsumed = false;
                return InputSource.None;
            }

            // The start time is taken on the first poll that sees the button held, so the 0.35s
            // count begins from that frame.
            if (_leftHoldStartedAt < 0f)
                _leftHoldStartedAt = GalriBexClock.Now;
            if (_leftHoldConsumed || GalriBexClock.Now - _leftHoldStartedAt < HoldSeconds)
                return InputSource.None;

            // Fires once per hold; releasing the button re-arms it.
            _leftHoldConsumed = true;
            // Returns the sources that see the button on the firing frame, not at hold start.
            return now.Lower;
        }

        private static InputSource PollPress()
        {
            var now = Read(false, out bool lowerPressed, out _);
            // Fires when Read reports a lower press on the left hand; the sources holding the
            // button become LastFiredSource.
            if (!lowerPressed)
                return InputSource.None;
            return now.Lower;
        }

        private static InputSource PollStickClick()
        {
            // Reads only the game's controller, so this binding never reports Xr.
            var controller = Player.LeftController;
            if (controller != null && controller.GetThumbStickDown())
                return InputSource.Game;
            return InputSource.None;
        }

        internal static bool MenuOnRightHand => Binding == MedicalMenuBinding.RightFaceChord;

        /// <summary>
        /// Vive wands and Windows MR controllers are treated as having no A/B face buttons.
        /// </summary>
        internal static bool HasNoFaceButtons(VrControllerFamily family) =>
            family is VrControllerFamily.ViveWand or VrControllerFamily.WindowsMr;

        internal static VrControllerFamily Family
        {
            get
            {
                // After the first resolve, rescans happen only while the family is still Unknown,
                // at most every two seconds. A known family stays until OnSceneReady clears
                // _familyResolved.
                if (!_familyResolved || (_family == VrControllerFamily.Unknown && GalriBexClock.Now >= _nextFamilyScanAt))
                    ResolveFamily();
                return _family;
            }
        }

        internal static string DescribeBinding()
        {
            var family = Family;
            string hand = MenuOnRightHand ? "right" : "left";
            switch (Binding)
            {
                case MedicalMenuBinding.LeftFaceChord:
                case MedicalMenuBinding.RightFaceChord:
                    // These families have no A/B buttons, so the chord is labelled with the menu
                    // button and trackpad that ReadHardwareFaceButtons reads instead.
                    if (HasNoFaceButtons(family))
                        return "MENU + TRACKPAD (" + hand + ")";
                    string lower = LowerFaceName(family, MenuOnRightHand);
                    string upper = UpperFaceName(family, MenuOnRightHand);
                    return $"{lower} + {upper} ({hand})";
                case MedicalMenuBinding.LeftLowerPress:
                    return HasNoFaceButtons(family) ? "MENU (left)" : LowerFaceName(family, false) + " (left)";
                case MedicalMenuBinding.LeftLowerHold:
                    return HasNoFaceButtons(family) ? "HOLD MENU (left)" : "HOLD " + LowerFaceName(family, false) + " (left)";
                case MedicalMenuBinding.LeftStickClick:
                    return HasNoFaceButtons(family) ? "CLICK TRACKPAD (left)" : "CLICK STICK (left)";
                default:
                    return "UNBOUND";
            }
        }

        internal static string DescribeFamily() => Family switch
        {
            VrControllerFamily.MetaTouch => "Meta Touch",
            VrControllerFamily.ValveIndex => "Valve Index",
            VrControllerFamily.Pico => "Pico",
            VrControllerFamily.ViveXr => "Vive XR",
            VrControllerFamily.WindowsMr => "Windows MR",
            VrControllerFamily.ViveWand => "Vive Wand",
            VrControllerFamily.HpReverbG2 => "HP Reverb G2",
            _ => "Generic VR",
        };

        /// <summary>Label of the given binding for the current controller family, without changing the saved binding.</summary>
        internal static string DescribeBindingOption(MedicalMenuBinding binding)
        {
            // Temporarily swaps Binding so DescribeBinding's hand and label logic runs for the
            // option. Nothing is saved, and Binding is restored before returning.
            var saved = Binding;
            Binding = binding;
            string label = DescribeBinding();
            Binding = saved;
            return label;
        }

        /// <summary>
        /// Index controllers are labelled A/B on both hands; all other families use A/B on the
        /// right and X/Y on the left.
        /// </summary>
        private static string LowerFaceName(VrControllerFamily family, bool rightHand) => family switch
        {
            VrControllerFamily.ValveIndex => "A",
            _ => rightHand ? "A" : "X",
        };

        private static string UpperFaceName(VrControllerFamily family, bool rightHand) => family switch
        {
            VrControllerFamily.ValveIndex => "B",
            _ => rightHand ? "B" : "Y",
        };

        private static void ResolveFamily()
        {
            bool wasResolved = _familyResolved;
            var previous = _family;
            // Marked resolved and the rescan time set before scanning, so a failure below leaves
            // Unknown and still waits two seconds before the next attempt.
            _familyResolved = true;
            _nextFamilyScanAt = GalriBexClock.Now + 2f;
            _family = VrControllerFamily.Unknown;

            try
            {
                var devices = new Il2CppSystem.Collections.Generic.List<UnityEngine.XR.InputDevice>();
                UnityEngine.XR.InputDevices.GetDevices(devices);
                var names = new List<string>();
                for (int i = 0; i < devices.Count; i++)
                {
                    var device = devices[i];
                    if (!device.isValid)
                        continue;

                    names.Add(device.name + " (" + device.manufacturer + ")");
                    var candidate = Classify(device.name + " " + device.manufacturer);
                    // In the list scan, the first recognised device wins.
                    if (candidate != VrControllerFamily.Unknown && _family == VrControllerFamily.Unknown)
                        _family = candidate;
                }

                var wanted = MenuOnRightHand ? UnityEngine.XR.XRNode.RightHand : UnityEngine.XR.XRNode.LeftHand;
                var attached = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(wanted);
                // The controller on the binding's hand overrides the list result when it is
                // recognised.
                if (attached.isValid)
                {
                    var candidate = Classify(attached.name + " " + attached.manufacturer);
                    if (candidate != VrControllerFamily.Unknown)
                        _family = candidate;
                }

                if (!_devicesLogged)
                {
                    _devicesLogged = true;
                    MelonLogger.Msg("[MedicalQuickMenu] XR runtime: " + UnityEngine.XR.XRSettings.loadedDeviceName + " | devices: " + (names.Count == 0 ? "none" : string.Join("; ", names)));
                }

                // Last fallback: the name of the loaded XR runtime.
                if (_family == VrControllerFamily.Unknown)
                    _family = Classify(UnityEngine.XR.XRSettings.loadedDeviceName);

                // Logs on the first resolve and whenever the family changes; a rescan with the
                // same result stays quiet.
                if (!wasResolved || previous != _family)
                    MelonLogger.Msg("[MedicalQuickMenu] Controller family: " + DescribeFamily() + " | binding " + DescribeBinding());
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("[MedicalQuickMenu] Controller detection failed, using generic labels: " + exception.Message);
            }
        }

        private static VrControllerFamily Classify(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return VrControllerFamily.Unknown;

            string s = raw.ToLowerInvariant();
            // Order matters. "vive cosmos" is matched as ViveXr before the general "vive" test can
            // return ViveWand, and "index" is tested before "touch". Matching is on lower-cased
            // substrings of name plus manufacturer.
            if (s.Contains("index") || s.Contains("knuckles")) return VrControllerFamily.ValveIndex;
            if (s.Contains("pico")) return VrControllerFamily.Pico;
            if (s.Contains("oculus") || s.Contains("meta") || s.Contains("quest") || s.Contains("touch")) return VrControllerFamily.MetaTouch;
            if (s.Contains("focus") || s.Contains("xr elite") || s.Contains("vive cosmos")) return VrControllerFamily.ViveXr;
            if (s.Contains("vive")) return VrControllerFamily.ViveWand;
            if (s.Contains("reverb") || s.Contains("hp mixed reality") || s.Contains("hp motion")) return VrControllerFamily.HpReverbG2;
            if (s.Contains("windows") || s.Contains("holographic") || s.Contains("wmr")) return VrControllerFamily.WindowsMr;
            return VrControllerFamily.Unknown;
        }
        /// <summary>
        /// Starts at LeftLowerPress; Init replaces it from preferences.
        /// </summary>
        internal static MedicalMenuBinding Binding { get; private set; } = MedicalMenuBinding.LeftLowerPress;
        /// <summary>
        /// Flags, so one button can be reported by both sources at once.
        /// </summary>
        [Flags]
        internal enum InputSource
        {
            None = 0,
            Game = 1,
            Xr = 2,
        }

        private const float ChordWindowSeconds = 0.3f;
        /// <summary>
        /// HoldSeconds is how long PollHold needs the button held; RepeatCooldownSeconds spaces
        /// successive fires across all bindings.
        /// </summary>
        private const float HoldSeconds = 0.35f;
        private const float RepeatCooldownSeconds = 0.45f;
        /// <summary>
        /// Any save whose stored revision is below this resets once to the default binding on the
        /// next Init.
        /// </summary>
        private const int BindingRevision = 2;

        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<int> _pBinding;
        private static MelonPreferences_Entry<int> _pBindingRevision;
        private static VrControllerFamily _family = VrControllerFamily.Unknown;
        private static bool _familyResolved;
        private static float _nextFamilyScanAt;
        private static bool _devicesLogged;
        private static float _nextAllowedFireTime;

        // Press timestamps for the chord bindings on each hand.
        private static float _leftLowerDownAt = -99f;
        private static float _leftUpperDownAt = -99f;
        private static float _rightLowerDownAt = -99f;
        private static float _rightUpperDownAt = -99f;
        private static bool _leftChordConsumed;
        private static bool _rightChordConsumed;
        /// <summary>
        /// -1 means no hold in progress; PollHold tests for a negative value.
        /// </summary>
        private static float _leftHoldStartedAt = -1f;
        private static bool _leftHoldConsumed;
        /// <summary>
        /// Set only for missing-API exceptions; it stops XR reads until OnSceneReady.
        /// </summary>
        private static bool _xrReadFailed;
        private static bool _xrFailureLogged;
        private static float _nextXrReadAt;
        private static bool _leftLowerWasHeld;
        private static bool _leftUpperWasHeld;
        private static bool _rightLowerWasHeld;
        private static bool _rightUpperWasHeld;
        /// <summary>
        /// Per-hand button state as source flags. A button counts as held when any source reports
        /// it.
        /// </summary>
        internal readonly struct FaceButtons
        {
            internal readonly InputSource Lower;
            internal readonly InputSource Upper;
            internal FaceButtons(InputSource lower, InputSource upper) { Lower = lower; Upper = upper; }
            internal bool LowerHeld => Lower != InputSource.None;
            internal bool UpperHeld => Upper != InputSource.None;
        }
        private static FaceButtons _lastLeft, _lastRight;

        /// <summary>
        /// Replaceable reader that takes true for the right hand; it defaults to the hardware read.
        /// </summary>
        internal static Func<bool, FaceButtons> ReadFaceButtons = ReadHardwareFaceButtons;

        private static int _sourceLogsThisScene;
        /// <summary>
        /// Caps the fire-source log lines RecordFired writes per scene.
        /// </summary>
        private const int MaxSourceLogsPerScene = 12;
    }
}
