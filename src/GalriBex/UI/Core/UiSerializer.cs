/*
 * Turns the UI model and the per-frame world snapshot into JSON text through a UiJsonWriter, and
 * reads button and toggle actions back from that JSON. Screen writes the screen's scalar fields,
 * then three element lists. Each list entry goes through WriteElement, which recurses into
 * children and picks its type-specific fields with a pattern switch. Snapshot writes one nested
 * section per part of the snapshot, using WriteStrings for plain string lists. Key order is fixed
 * by the order of the calls, so identical input gives identical text. The writer is stateful: each
 * Name must be followed by exactly one value, object or array, and every Begin needs its matching
 * End before ToString.
 */
using System;

namespace GalriBex.UI.Core
{
    /// <summary>
    /// Serializers used by the web preview and by contract tests. Output is
    /// deterministic so tests can diff it.
    /// </summary>
    public static class UiSerializer
    {
        /// <summary>Serializes the model for the web preview (<c>ui-model.json</c>).</summary>
        public static string Screen(UiScreen screen)
        {
            // Each call builds its own writer, so the returned text contains only this screen.
            var w = new UiJsonWriter();
            w.BeginObject();
            // The page is written twice: once as its enum name for readers, and once as the
            // underlying integer under "pageIndex".
            w.Property("page", screen.Page.ToString());
            w.Property("pageIndex", (int)screen.Page);
            w.Property("workspace", screen.Workspace.ToString());
            w.Property("title", screen.Title);
            w.Property("designWidth", screen.DesignWidth);
            w.Property("designHeight", screen.DesignHeight);
            w.Property("previewOnly", screen.PreviewOnly);
            // A null Feedback is written as an empty string, so the "feedback" key is always
            // present and always holds a string.
            w.Property("feedback", screen.Feedback ?? "");

            // Name sets the key and the following BeginArray supplies its value. Each of the three
            // arrays is written even when its list is empty. Null or invisible entries are
            // dropped, so an array can be shorter than its source list.
            w.Name("chrome").BeginArray();
            foreach (var element in screen.Chrome) WriteElement(w, element);
            w.EndArray();

            w.Name("elements").BeginArray();
            foreach (var element in screen.Elements) WriteElement(w, element);
            w.EndArray();

            w.Name("overlays").BeginArray();
            foreach (var element in screen.Overlays) WriteElement(w, element);
            w.EndArray();

            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// Writes one element as a JSON object: common fields first, then fields for its concrete
        /// type, then its children, recursing once per level of the tree.
        /// </summary>
        private static void WriteElement(UiJsonWriter w, UiElement element)
        {
            // The return comes before the children loop, so a hidden element removes its whole
            // subtree, including children that are themselves visible.
            if (element == null || !element.Visible) return;

            w.BeginObject();
            w.Property("kind", element.Kind.ToString());
            w.Property("id", element.Id ?? "");
            // Position and Size go to the writer's own overloads for those types, so their JSON
            // shape is decided there.
            w.Property("pos", element.Position);
            w.Property("size", element.Size);
            // Rotation appears only when it is not exactly 0f. Any non-zero value, however small,
            // is written, so readers must treat a missing "rotation" as zero.
            if (element.Rotation != 0f) w.Property("rotation", element.Rotation);

            // Cases are tested top to bottom and the first match wins. An element whose type
            // matches no case gets only the common fields and its children.
            switch (element)
            {
                case UiPanel panel:
                    w.Property("color", panel.Color);
                    w.Property("alpha", panel.Alpha);
                    break;
                case UiRectangle rectangle:
                    w.Property("color", rectangle.Color);
                    w.Property("alpha", rectangle.Alpha);
                    break;
                case UiDivider divider:
                    w.Property("color", divider.Color);
                    w.Property("alpha", divider.Alpha);
                    break;
                // Text has no separate alpha field. "alpha" repeats the A channel of its colour,
                // so the two values always agree.
                case UiText text:
                    w.Property("text", text.Text ?? "");
                    w.Property("fontSize", text.FontSize);
                    w.Property("align", text.Alignment.ToString());
                    w.Property("color", text.Color);
                    w.Property("alpha", text.Color.A);
                    if (text.Dynamic) w.Property("dynamic", true);
                    break;
                // A button writes its text colour under "color" and its background tint under
                // "tint". "alpha" here is the tint alpha, not the text alpha.
                case UiButton button:
                    w.Property("text", button.Text ?? "");
                    w.Property("fontSize", button.FontSize);
                    w.Property("align", button.Alignment.ToString());
                    w.Property("color", button.TextColor);
                    w.Property("tint", button.Tint);
                    w.Property("alpha", button.TintAlpha);
                    w.Property("transparent", button.Transparent);
                    w.Property("outlined", button.Outlined);
                    w.Property("enabled", button.Enabled);
                    // Name opens the "action" key without a value. WriteAction must write exactly
                    // one object right after it, or the writer's key/value pairing breaks.
                    w.Name("action");
                    WriteAction(w, button.Action);
                    break;
                case UiIconElement icon:
                    w.Property("icon", icon.Icon.ToString());
                    w.Property("color", icon.Color);
                    w.Property("alpha", icon.Alpha);
                    break;
                case UiProgressBar progress:
                    w.Property("value", progress.Value01);
                    w.Property("color", progress.FillColor);
                    w.Property("trackColor", progress.TrackColor);
                    w.Property("trackAlpha", progress.TrackAlpha);
                    // Progress bars, toggles and chips have no alpha field, so the constant 1f is
                    // written. This keeps "alpha" present on every kind that writes a colour.
                    w.Property("alpha", 1f);
                    break;
                case UiToggle toggle:
                    w.Property("text", toggle.Text ?? "");
                    w.Property("fontSize", toggle.FontSize);
                    w.Property("on", toggle.On);
                    // A toggle's colour comes from the theme by state: ToggleOn when on, TextDim
                    // when off. The element carries no colour of its own.
                    w.Property("color", toggle.On ? UiTheme.ToggleOn : UiTheme.TextDim);
                    w.Property("alpha", 1f);
                    w.Name("action");
                    WriteAction(w, toggle.Action);
                    break;
                case UiFlagChip chip:
                    w.Property("flagCode", chip.FlagCode ?? "");
                    w.Property("tag", chip.Tag ?? "");
                    w.Property("color", chip.Color);
                    w.Property("alpha", 1f);
                    break;
            }

            // "children" is written only when there is at least one child, so readers must treat a
            // missing key as an empty list.
            if (element.Children.Count > 0)
            {
                w.Name("children").BeginArray();
                foreach (var child in element.Children) WriteElement(w, child);
                w.EndArray();
            }

            w.EndObject();
        }

        /// <summary>Writes an action object; <c>UiAction.None</c> marks non-interactive.</summary>
        public static void WriteAction(UiJsonWriter w, UiAction action)
        {
            // A null action is replaced by UiAction.None, so non-interactive elements still get a
            // full action object instead of null.
            action = action ?? UiAction.None;
            w.BeginObject();
            w.Property("id", action.Id.ToString());
            w.Property("page", action.Page.ToString());
            // Team is written as an integer, while id and page are enum names. ReadAction mirrors
            // this with AsInt plus a cast for team and AsEnum for the other two.
            w.Property("team", (int)action.Team);
            w.Property("number", action.Number);
            w.Property("text", action.Text ?? "");
            w.Property("flag", action.Flag);
            w.Property("confirmKey", action.ConfirmKey ?? "");
            w.Property("playerId", action.PlayerId ?? "");
            w.EndObject();
        }

        /// <summary>Reads an action back from its JSON form (web preview round-trip).</summary>
        public static UiAction ReadAction(UiJsonValue value)
        {
            // A null or absent value yields UiAction.None, matching what WriteAction writes for a
            // null action.
            if (value == null || !value.Exists) return UiAction.None;
            // Each field is read by key with an explicit fallback, so key order is irrelevant here
            // even though it differs from WriteAction's. A key that is missing or does not convert
            // gets its fallback: None, Home, 0, empty string or false.
            return new UiAction
            {
                Id = value["id"].AsEnum(UiActionId.None),
                Page = value["page"].AsEnum(UiPageId.Home),
                Team = (UiTeam)value["team"].AsInt(0),
                Number = value["number"].AsInt(0),
                Text = value["text"].AsString(""),
                PlayerId = value["playerId"].AsString(""),
                Flag = value["flag"].AsBool(false),
                ConfirmKey = value["confirmKey"].AsString("")
            };
        }

        /// <summary>
        /// Convenience overload: parses the text with UiJson.Parse and hands the resulting value to
        /// the reader above.
        /// </summary>
        public static UiAction ReadAction(string json)
        {
            return ReadAction(UiJson.Parse(json));
        }

        /// <summary>Serializes the world snapshot the presenter read this frame.</summary>
        public static string Snapshot(UiSnapshot s)
        {
            var w = new UiJsonWriter();
            w.BeginObject();

            // The session section holds flags, counts and plain strings about the running session.
            // Enum members are written by name.
            w.Name("session").BeginObject();
            w.Property("modEnabled", s.Session.ModEnabled);
            w.Property("sessionActive", s.Session.SessionActive);
            w.Property("gameOverActive", s.Session.GameOverActive);
            w.Property("gameOverWinner", s.Session.GameOverWinner.ToString());
            w.Property("networkActive", s.Session.NetworkActive);
            w.Property("canManage", s.Session.CanManage);
            w.Property("isSquadLeader", s.Session.IsSquadLeader);
            w.Property("developerTools", s.Session.DeveloperToolsAvailable);
            w.Property("cinematicMode", s.Session.CinematicMode);
            w.Property("peerCount", s.Session.PeerCount);
            w.Property("hostName", s.Session.HostName);
            w.Property("localPlayerName", s.Session.LocalPlayerName);
            w.Property("sceneName", s.Session.SceneName);
            w.Property("modVersion", s.Session.ModVersion);
            w.Property("hasPendingCloudJoin", s.Session.HasPendingCloudJoin);
            w.Property("pendingJoinServerName", s.Session.PendingJoinServerName);
            // The watch-list of mods becomes a named array of strings, keeping the list's order.
            WriteStrings(w, "compatibilityWatchMods", s.Session.CompatibilityWatchMods);
            w.Property("codeModGateClean", s.Session.CodeModGateClean);
            w.Property("codeModGateStatus", s.Session.CodeModGateStatus);
            w.Property("requireGalriBexStatus", s.Session.RequireGalriBexStatus);
            w.Property("phase", s.Session.Phase.ToString());
            w.EndObject();

            // Describes the local player: team, loadout, readiness, late-join countdown,
            // ammunition, carried weight and rally state.
            w.Name("local").BeginObject();
            w.Property("platformId", s.Local.PlatformId);
            w.Property("team", s.Local.Team.ToString());
            w.Property("loadoutName", s.Local.LoadoutName);
            w.Property("loadoutItemCount", s.Local.LoadoutItemCount);
            w.Property("ready", s.Local.Ready);
            w.Property("lateJoinPending", s.Local.LateJoinPending);
            w.Property("lateJoinCountdownActive", s.Local.LateJoinCountdownActive);
            w.Property("lateJoinCountdownRemaining", s.Local.LateJoinCountdownRemaining);
            w.Property("loadoutSelectionAlertActive", s.Local.LoadoutSelectionAlertActive);
            w.Property("canDeploy", s.Local.CanDeploy);
            w.Property("deployBlockReason", s.Local.DeployBlockReason);
            w.Property("itemPreview", s.Local.ItemPreview);
            w.Property("ammoRuleSet", s.Local.AmmoRuleSet);
            w.Property("ammoLight", s.Local.AmmoLight);
            w.Property("ammoMedium", s.Local.AmmoMedium);
            w.Property("ammoHeavy", s.Local.AmmoHeavy);
            w.Property("medicalSupplyLine", s.Local.MedicalSupplyLine);
            w.Property("carriedMassKg", s.Local.CarriedMassKg);
            w.Property("movementScalar", s.Local.MovementScalar);
            w.Property("weightTier", s.Local.WeightTier);
            w.Property("radioStatus", s.Local.RadioStatus);
            w.Property("rallyStatus", s.Local.RallyStatus);
            w.Property("canPlaceRally", s.Local.CanPlaceRally);
            w.Property("canRemoveRally", s.Local.CanRemoveRally);
            w.EndObject();

            // The match object holds both the objectives and the spawns arrays. The EndObject
            // after the spawns loop closes it, so both arrays sit inside "match".
            w.Name("match").BeginObject();
            w.Property("respawnTokensEnabled", s.Match.RespawnTokensEnabled);
            w.Property("respawnTokensPerTeam", s.Match.RespawnTokensPerTeam);
            w.Property("respawnDelaySeconds", s.Match.RespawnDelaySeconds);
            w.Property("captureHoldSeconds", s.Match.CaptureHoldSeconds);
            w.Property("captureRadius", s.Match.CaptureRadius);
            w.Property("friendlyFireEnabled", s.Match.FriendlyFireEnabled);
            w.Property("headshotsInstantKill", s.Match.HeadshotsInstantKill);
            w.Property("spawnProtectionSeconds", s.Match.SpawnProtectionSeconds);
            w.Property("spawnExclusionRadius", s.Match.SpawnExclusionRadius);
            w.Property("squadRadioEnabled", s.Match.SquadRadioEnabled);
            w.Property("activeTemplateName", s.Match.ActiveTemplateName);
            w.Property("activePackStatusLine", s.Match.ActivePackStatusLine);
            w.Property("activePackLoadoutCount", s.Match.ActivePackLoadoutCount);
            w.Property("startReady", s.Match.StartReady);
            w.Property("startReadinessSummary", s.Match.StartReadinessSummary);
            // Each objective writes its owner as an enum name and its ownerSide as a separate
            // value, so both forms reach the reader.
            w.Name("objectives").BeginArray();
            foreach (var o in s.Match.Objectives)
            {
                w.BeginObject();
                w.Property("id", o.Id);
                w.Property("name", o.Name);
                w.Property("owner", o.Owner.ToString());
                w.Property("ownerSide", o.OwnerSide);
                w.Property("contested", o.Contested);
                w.Property("captureProgress01", o.CaptureProgress01);
                w.Property("mapPosition", o.MapPosition);
                w.EndObject();
            }
            w.EndArray();
            // One object per spawn. Eligible, selected, threatened and damaged are independent
            // flags and are all written every time.
            w.Name("spawns").BeginArray();
            foreach (var spawn in s.Match.Spawns)
            {
                w.BeginObject();
                w.Property("id", spawn.Id);
                w.Property("name", spawn.Name);
                w.Property("team", spawn.Team.ToString());
                w.Property("eligible", spawn.Eligible);
                w.Property("isRally", spawn.IsRally);
                w.Property("selected", spawn.Selected);
                w.Property("threatened", spawn.Threatened);
                w.Property("damaged", spawn.Damaged);
                w.Property("mapPosition", spawn.MapPosition);
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();

            // The medical object holds the overall state and down-timer fields, then a per-region
            // array and a supplies array, both nested inside it.
            w.Name("medical").BeginObject();
            w.Property("state", s.Medical.State.ToString());
            w.Property("bleeding", s.Medical.Bleeding);
            w.Property("overall01", s.Medical.Overall01);
            w.Property("conditionLine", s.Medical.ConditionLine);
            w.Property("patientLabel", s.Medical.PatientLabel);
            w.Property("selectedRegion", s.Medical.SelectedRegion.ToString());
            w.Property("downTimerActive", s.Medical.DownTimerActive);
            w.Property("downSecondsRemaining", s.Medical.DownSecondsRemaining);
            w.Property("downPrompt", s.Medical.DownPrompt);
            w.Property("downDetail", s.Medical.DownDetail);
            w.Name("regions").BeginArray();
            foreach (var region in s.Medical.Regions)
            {
                w.BeginObject();
                w.Property("region", region.Region.ToString());
                w.Property("integrity01", region.Integrity01);
                w.Property("bleeding", region.Bleeding);
                w.Property("fractured", region.Fractured);
                w.EndObject();
            }
            w.EndArray();
            w.Name("supplies").BeginArray();
            foreach (var supply in s.Medical.Supplies)
            {
                w.BeginObject();
                w.Property("label", supply.Label);
                w.Property("count", supply.Count);
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();

            // Teams, roster and request lists are top-level arrays of the snapshot object, not
            // part of any section.
            w.Name("teams").BeginArray();
            foreach (var t in s.Teams)
            {
                w.BeginObject();
                w.Property("team", t.Team.ToString());
                w.Property("active", t.Active);
                w.Property("displayName", t.DisplayName);
                w.Property("tag", t.Tag);
                w.Property("flagCode", t.FlagCode);
                w.Property("side", t.Side);
                w.Property("tokens", t.Tokens);
                w.Property("locked", t.Locked);
                w.Property("memberLimit", t.MemberLimit);
                w.Property("squadLeaderName", t.SquadLeaderName);
                w.Property("color", t.Color);
                w.EndObject();
            }
            w.EndArray();

            w.Name("roster").BeginArray();
            foreach (var p in s.Roster)
            {
                w.BeginObject();
                w.Property("name", p.Name);
                w.Property("platformId", p.PlatformId);
                w.Property("team", p.Team.ToString());
                w.Property("isSquadLeader", p.IsSquadLeader);
                w.Property("loadoutName", p.LoadoutName);
                w.Property("isReady", p.IsReady);
                w.Property("galriBexInstallStatus", p.GalriBexInstallStatus);
                w.Property("isLocal", p.IsLocal);
                w.Property("medicalState", p.MedicalState.ToString());
                w.Property("bleeding", p.Bleeding);
                w.EndObject();
            }
            w.EndArray();
            // Join requests and vehicle requests share id, requesterName and team. Vehicle
            // requests add a vehicle name and a ticket cost.
            w.Name("joinRequests").BeginArray();
            foreach (var r in s.JoinRequests)
            {
                w.BeginObject();
                w.Property("id", r.Id);
                w.Property("requesterName", r.RequesterName);
                w.Property("team", r.Team.ToString());
                w.EndObject();
            }
            w.EndArray();
            w.Name("vehicleRequests").BeginArray();
            foreach (var r in s.VehicleRequests)
            {
                w.BeginObject();
                w.Property("id", r.Id);
                w.Property("requesterName", r.RequesterName);
                w.Property("team", r.Team.ToString());
                w.Property("vehicleName", r.VehicleName);
                w.Property("ticketCost", r.TicketCost);
                w.EndObject();
            }
            w.EndArray();
            // These two status strings are top-level keys placed between the request arrays and
            // the initial-vehicle options.
            w.Property("spawnSelectionStatus", s.SpawnSelectionStatus);
            w.Property("initialVehicleStatus", s.InitialVehicleStatus);
            w.Name("initialVehicleOptions").BeginArray();
            foreach (var o in s.InitialVehicleOptions)
            {
                w.BeginObject();
                w.Property("team", o.Team.ToString());
                w.Property("barcode", o.Barcode);
                w.Property("name", o.Name);
                w.Property("count", o.Count);
                w.Property("spawnId", o.SpawnId);
                w.Property("limit", o.Limit);
                w.EndObject();
            }
            w.EndArray();
            // Each available vehicle reports its current active spawns next to its maximum, so the
            // preview can compare the two.
            w.Name("availableVehicles").BeginArray();
            foreach (var v in s.AvailableVehicles)
            {
                w.BeginObject();
                w.Property("name", v.Name);
                w.Property("vehicleClass", v.VehicleClass);
                w.Property("crewRequirement", v.CrewRequirement);
                w.Property("ticketCost", v.TicketCost);
                w.Property("maxSpawns", v.MaxSpawns);
                w.Property("activeSpawns", v.ActiveSpawns);
                w.Property("team", v.Team.ToString());
                w.EndObject();
            }
            w.EndArray();

            // One object per notification, carrying title, detail, kind and whether it is
            // actionable.
            w.Name("notifications").BeginArray();
            foreach (var n in s.Notifications)
            {
                w.BeginObject();
                w.Property("title", n.Title);
                w.Property("detail", n.Detail);
                w.Property("kind", n.Kind);
                w.Property("actionable", n.Actionable);
                w.EndObject();
            }
            w.EndArray();

            // The map object carries level and background information, then a "units" array with
            // position, heading, team and state for each marker.
            w.Name("map").BeginObject();
            w.Property("levelName", s.Map.LevelName);
            w.Property("backgroundKind", s.Map.BackgroundKind);
            w.Property("visionConesEnabled", s.Map.VisionConesEnabled);
            w.Name("units").BeginArray();
            foreach (var unit in s.Map.Units)
            {
                w.BeginObject();
                w.Property("kind", unit.Kind.ToString());
                w.Property("label", unit.Label);
                w.Property("position", unit.Position);
                w.Property("headingDegrees", unit.HeadingDegrees);
                w.Property("team", unit.Team.ToString());
                w.Property("friendly", unit.Friendly);
                w.Property("isLocal", unit.IsLocal);
                w.Property("wounded", unit.Wounded);
                w.Property("progress01", unit.Progress01);
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();

            // Template, loadout and pack names are written as plain string arrays through
            // WriteStrings.
            w.Name("setup").BeginObject();
            w.Property("activeFactionCount", s.Setup.ActiveFactionCount);
            w.Property("hasRequiredSpawns", s.Setup.HasRequiredSpawns);
            WriteStrings(w, "templateNames", s.Setup.TemplateNames);
            WriteStrings(w, "loadoutNames", s.Setup.LoadoutNames);
            WriteStrings(w, "packNames", s.Setup.PackNames);
            w.EndObject();

            // This "overlays" key is a plain object of overlay flags and texts. It is unrelated to
            // the element array of the same name written by Screen.
            w.Name("overlays").BeginObject();
            w.Property("captureVisible", s.Overlays.CaptureVisible);
            w.Property("capturePercent", s.Overlays.CapturePercent);
            w.Property("captureLabel", s.Overlays.CaptureLabel);
            w.Property("captureVerb", s.Overlays.CaptureVerb);
            w.Property("runtimeNoticeVisible", s.Overlays.RuntimeNoticeVisible);
            w.Property("runtimeNotice", s.Overlays.RuntimeNotice);
            w.Property("gameOverVisible", s.Overlays.GameOverVisible);
            w.Property("gameOverWinner", s.Overlays.GameOverWinner.ToString());
            w.Property("gameOverHeadline", s.Overlays.GameOverHeadline);
            w.Property("gameOverDetail", s.Overlays.GameOverDetail);
            w.Property("vrCursorVisible", s.Overlays.VrCursorVisible);
            w.EndObject();

            // The view section records navigation state: current page, list page indices, the page
            // each sub-screen returns to, confirmation state and debug display flags.
            w.Name("view").BeginObject();
            w.Property("currentPage", s.View.CurrentPage.ToString());
            w.Property("activeWorkspace", s.View.ActiveWorkspace.ToString());
            w.Property("rosterPage", s.View.RosterPage);
            w.Property("spawnPage", s.View.SpawnPage);
            w.Property("initialVehiclePage", s.View.InitialVehiclePage);
            w.Property("vehiclePage", s.View.VehiclePage);
            w.Property("squadQueuePage", s.View.SquadQueuePage);
            w.Property("squadQueueFilter", s.View.SquadQueueFilter.ToString());
            w.Property("medicalReturnPage", s.View.MedicalReturnPage.ToString());
            w.Property("loadoutSelectorReturnPage", s.View.LoadoutSelectorReturnPage.ToString());
            w.Property("languageReturnPage", s.View.LanguageReturnPage.ToString());
            w.Property("feedbackReturnPage", s.View.FeedbackReturnPage.ToString());
            w.Property("feedbackDetails", s.View.FeedbackDetails);
            w.Property("feedbackPage", s.View.FeedbackPage);
            w.Property("flagPickerReturnPage", s.View.FlagPickerReturnPage.ToString());
            w.Property("armedConfirmKey", s.View.ArmedConfirmKey);
            w.Property("confirmationRemainingSeconds", s.View.ConfirmationRemainingSeconds);
            w.Property("language", s.View.Language);
            w.Property("showBounds", s.View.ShowBounds);
            w.Property("showIds", s.View.ShowIds);
            w.Property("localizationStressTest", s.View.LocalizationStressTest);
            w.EndObject();

            // As in Screen, a null Feedback becomes an empty string. It is the last key before the
            // object closes.
            w.Property("feedback", s.Feedback ?? "");
            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// Writes a named array with one string per entry, in list order. An empty list gives an
        /// empty array, and a null list throws when foreach starts.
        /// </summary>
        private static void WriteStrings(UiJsonWriter w, string name, System.Collections.Generic.List<string> values)
        {
            w.Name(name).BeginArray();
            foreach (var value in values) w.Value(value);
            w.EndArray();
        }
    }
}
