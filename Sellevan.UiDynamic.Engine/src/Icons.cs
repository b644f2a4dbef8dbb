/*
 * Holds the fixed catalogue of icon names the program JSON may use, and works out everything else
 * from it by string work alone. IsKnown checks a name against the catalogue, ignoring case.
 * Literal turns a name into its #-prefixed glyph form. Category puts a name in the bucket of the
 * first keyword group that occurs anywhere in it. ByCategory runs Category over the whole
 * catalogue and returns the buckets ordered by key, with each bucket's names sorted ordinally. No
 * method keeps state between calls, so there is no call order to keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.UiDynamic.Engine
{
    /// <summary>
    /// The icon-font library names, in the prefixed form used in the program
    /// JSON's <c>icon</c> fields.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Also listed in All, so IsKnown accepts it; Category files it under Status through the
        /// "spinner" keyword.
        /// </summary>
        public const string Spinner = "icSpinner";
        /// <summary>
        /// Also listed in All; it contains no category keyword, so Category puts it in Other.
        /// </summary>
        public const string Placeholder = "icPlaceholder";

        /// <summary>The fallback when an element state carries no icon.</summary>
        public const string DefaultTile = "icKeypadRegular";

        /// <summary>
        /// The catalogue every other member reads. Names hands out this same array, and ByCategory
        /// sorts its own output, so the order here only affects the order Names yields.
        /// </summary>
        private static readonly string[] All =
        {
            "icAlertDisabled", "icAlertRegular", "icArriveHome",
            "icArrowDown", "icArrowLeft", "icArrowLeftDisabled", "icArrowRight",
            "icArrowRightDisabled", "icArrowUp", "icAsterisk",
            "icAudioOff", "icAudioOffDisabled", "icAudioOn", "icAudioOnDisabled", "icAvatar",
            "icBack", "icBackToTop", "icBackward30", "icBatteryLow",
            "icBlurayOff", "icBlurayOn", "icBookmarkOff", "icBookmarkOn",
            "icBroadcastDisabled", "icBroadcastRegular", "icBrowseDisabled", "icBrowseRegular",
            "icCalendar", "icCallAnswer", "icCallEnd", "icCamera", "icCamerasDisabled",
            "icCamerasError", "icCamerasRegular",
            "icCheckboxInterdeterminate", "icCheckboxOff", "icCheckboxOn", "icCheckmark",
            "icCheckmarkRound", "icChevronRight", "icClear",
            "icClimateDisabled", "icClimateRegular", "icClimateSchedule", "icClose",
            "icCoffeeMachineOff", "icCoffeeMachineOn", "icCollapse", "icCook",
            "icCooktopOff", "icCooktopOn", "icCoolingDisabled", "icCoolingRegular",
            "icCrestronLogo", "icCrossover",
            "icDetails", "icDishwasherOff", "icDishwasherOn", "icDismiss", "icDoorClosed",
            "icDoorClosedDisabled", "icDoorLocked", "icDoorOpen", "icDoorOpenDisabled",
            "icDoorUnkownDisabled", "icDrapesClose", "icDrapesOpen", "icDropdown",
            "icDropdownRight", "icDryerOff", "icDryerOn", "icDvrOff", "icDvrOn",
            "icEdit", "icEditDisabled", "icEject", "icExpand", "icExpandDisabled",
            "icFanOff", "icFanOffDisabled", "icFanOn", "icFanOnDisabled",
            "icFastForward", "icFastForward3x", "icFastForwardDisabled",
            "icFavouriteOff", "icFavouriteOn", "icFavouritesDisabled", "icFavouritesRegular",
            "icFineTuneDisabled", "icFineTuneRegular",
            "icFireOff", "icFireOffDisabled", "icFireOn", "icFireOnDisabled",
            "icFireplaceOff", "icFireplaceOffDisabled", "icFireplaceOn", "icFireplaceOnDisabled",
            "icFormsVisibilityOffDisabled", "icFormsVisibilityOffRegular",
            "icFormsVisibilityOnDisabled", "icFormsVisibilityOnRegular",
            "icForward30", "icFridgeFreezerOff", "icFridgeFreezerOn",
            "icGames", "icGarageClosed", "icGarageClosedDisabled", "icGarageGroupOnDisabled",
            "icGarageOpen", "icGarageOpenDisabled", "icGarageUnknownDisabled",
            "icGateClosed", "icGateClosedDisabled", "icGateGroupOnDisabled",
            "icGateOpen", "icGateOpenDisabled", "icGateUnknownDisabled",
            "icGenericDeviceOff", "icGenericDeviceOn",
            "icGenericScene1", "icGenericScene10", "icGenericScene11", "icGenericScene12",
            "icGenericScene13", "icGenericScene14", "icGenericScene15", "icGenericScene16",
            "icGenericScene17", "icGenericScene18", "icGenericScene19", "icGenericScene2",
            "icGenericScene20", "icGenericScene3", "icGenericScene4", "icGenericScene5",
            "icGenericScene6", "icGenericScene7", "icGenericScene8", "icGenericScene9",
            "icGenericSecurity",
            "icGrid", "icHeatingDisabled", "icHeatingRegular", "icHomeDisabled", "icHomeRegular",
            "icHoodOff", "icHoodOn", "icHumidifying",
            "icInfo", "icIntercom", "icKeyboard",
            "icKeypadDisabled", "icKeypadRegular", "icLeaveHome", "icLeft",
            "icLightsColor", "icLightsOffDisabled", "icLightsOffRegular",
            "icLightsOnDisabled", "icLightsOnRegular", "icList", "icLocationDisabled",
            "icLocationRegular", "icLocksGroupsOnDisabled", "icLocksOff", "icLocksOffDisabled",
            "icLocksOn", "icLocksOnDisabled",
            "icMedical", "icMeetingOff", "icMeetingOn", "icMicrophone", "icMicrophoneMute",
            "icMicrowaveOff", "icMicrowaveOn", "icMinus", "icMore", "icMoreDisabled",
            "icMute", "icMute2",
            "icNext", "icOpen", "icOvenDisabled", "icOvenOn",
            "icPause", "icPauseCircled", "icPlaceholder", "icPlay", "icPlayAndPause",
            "icPlayCircled", "icPlayDisabled", "icPlayingDisabled", "icPlayingRegular",
            "icPlayingVideoDisabled", "icPlayingVideoRegular", "icPlus", "icPlusDisabled",
            "icPoliceDisabled", "icPoliceRegular", "icPoolDisabled", "icPoolRegular",
            "icPower", "icPowerDisabled", "icPowerRegular", "icPrevious",
            "icQuestionmark", "icQuickAction",
            "icRadioOff", "icRadioOn", "icReapeatDisabled", "icRecord", "icRecorder",
            "icRefrigeratorOff", "icRefrigeratorOn",
            "icRemoteButtonBlue", "icRemoteButtonGreen", "icRemoteButtonRed", "icRemoteButtonYellow",
            "icRemoteDisabled", "icRemoteRegular", "icRepeat", "icRepeatItem", "icRepeatOn",
            "icRewind", "icRewind3x", "icRight", "icRoomsDisabled", "icRoomsRegular",
            "icScenesDisabled", "icScenesRegular", "icSearch",
            "icSecurityOff", "icSecurityOffDisabled", "icSecurityOn", "icSecurityOnDisabled",
            "icSettings",
            "icShadesClosed", "icShadesClosedDisabled",
            "icShadesLeftRightToCenterDisabled", "icShadesLeftToRightDisabled",
            "icShadesOpen", "icShadesOpenDisabled",
            "icShadesOpenLeftRightToCenter", "icShadesOpenLeftToRight", "icShadesOpenRightToLeft",
            "icShadesRightToLeftDisabled", "icShadesSemiOpen", "icShadesSemiOpenDisabled",
            "icSheersTiltClose", "icSheersTiltOpen",
            "icShuffle", "icShuffleDisabled", "icShuffleItem", "icShuffleOn",
            "icSleep", "icSleepTransparent", "icSlow", "icSmallSun", "icSonos", "icSonosGroup",
            "icSpa", "icSpinner", "icSprinklersOff", "icSprinklersOffDisabled",
            "icSprinklersOn", "icSprinklersOnDisabled",
            "icStarOff", "icStarOn", "icStop", "icStopCircled", "icStopTransparent",
            "icSun", "icSunriseDisabled", "icSunriseRegular", "icSunsetDisabled", "icSunsetRegular",
            "icTabUpNextRegular", "icThumbsDown", "icThumbsUp",
            "icTimeDisabled", "icTimeRegular", "icTimer", "icTrash",
            "icTvArtworkOff", "icTvArtworkOn", "icTvOff", "icTvOffDisabled", "icTvOn", "icTvOnDisabled",
            "icUnmute",
            "icVacuumOff", "icVacuumOn", "icVehicleOff", "icVehicleOn",
            "icVideoContract", "icVideoDVR", "icVideoExpand", "icVideoFastForward",
            "icVideoRewind", "icVolumeDown", "icVolumeUp", "icVolumeUpDisabled",
            "icWasherOff", "icWasherOn", "icWifiDisabled", "icWifiRegular",
            "icWineOff", "icWineOn", "icZoomIn", "icZoomOut",
        };

        /// <summary>All known icon names, normalised to the program-JSON form.</summary>
        public static IReadOnlyList<string> Names => All;

        /// <summary>
        /// A linear, case-insensitive scan of All, so "ICPLAY" is known but "#icPlay" is not,
        /// because no catalogue entry carries the # that Literal adds. Null or empty is never
        /// known.
        /// </summary>
        public static bool IsKnown(string name) =>
            !string.IsNullOrEmpty(name)
            && All.Any(icon => string.Equals(icon, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The glyph literal for an icon name — always <c>#ic...</c>.
        /// </summary>
        public static string Literal(string name) =>
            string.IsNullOrEmpty(name) ? string.Empty
            : name.StartsWith("#", StringComparison.Ordinal) ? name
            : "#" + name;

        /// <summary>
        /// The icon's category, bucketed by keywords in its name, with "Other"
        /// as the fallback bucket.
        /// </summary>
        public static string Category(string name)
        {
            // Null and empty go to the fallback bucket instead of reaching ToLowerInvariant.
            if (string.IsNullOrEmpty(name)) return "Other";
            // Lowercasing once lets Contains match with ordinal comparison against the
            // all-lowercase keywords; for example "icGenericScene7" becomes "icgenericscene7".
            var lower = name.ToLowerInvariant();

            // Groups are tried top to bottom, the first hit wins, and a keyword may match anywhere
            // in the name, so this order settles overlaps; "icQuickAction" is caught here as a
            // scene.
            if (Contains(lower, "scene", "quickaction")) return "Scenes";
            // "fireplace" also contains "fire", so "icFireplaceOn" lands here through either
            // keyword.
            if (Contains(lower, "fireplace", "fire")) return "Fire";
            // "icLightsColor" matches both "light" and "color" and lands here, ahead of every
            // later group.
            if (Contains(lower, "light", "lamp", "color")) return "Lighting";
            // Runs ahead of Navigation, so "icShadesClosed" and "icDrapesClose" come here even
            // though both also contain "close".
            if (Contains(lower, "shade", "drape", "sheer")) return "Shades";
            // Catches "icLocksGroupsOnDisabled" and "icDoorUnkownDisabled" alike; because it runs
            // before Navigation, "icDoorClosed" stays here instead of going to "close".
            if (Contains(lower, "lock", "door"))
                return "Doors & locks";
            // Also ahead of Navigation, so "icGarageClosed" and "icGateClosed" stay in this
            // bucket.
            if (Contains(lower, "garage", "gate")) return "Garage & gates";
            // Reached after the scene group, so "icGenericSecurity" comes here through "security"
            // rather than being taken as a scene.
            if (Contains(lower, "security", "police", "camera", "alert", "medical"))
                return "Security";
            // Short keywords such as "sun" and "fan" match inside longer names, so
            // "icSunsetRegular" and "icSmallSun" both count as Climate.
            if (Contains(lower, "climate", "heat", "cool", "fan", "humid", "sun", "sprinkler",
                "pool", "spa")) return "Climate";
            // Some names hit more than one keyword here, such as "icFridgeFreezerOn", but every
            // hit gives the same bucket.
            if (Contains(lower, "oven", "cook", "fridge", "refrigerator", "washer", "dryer",
                "dishwasher", "microwave", "coffee", "hood", "vacuum", "wine", "freezer")) return "Appliances";
            // "icMute2" and "icUnmute" both land here through "mute", so the Media group below
            // never sees them.
            if (Contains(lower, "audio", "volume", "mute", "sonos", "radio", "microphone")) return "Audio";
            // "tv" is matched as a bare two-letter substring, so any name not claimed earlier that
            // contains it lands here, as "icTvArtworkOn" does; "icTabUpNextRegular" arrives
            // through "next".
            if (Contains(lower, "play", "pause", "stop", "record", "rewind", "forward",
                "shuffle", "repeat", "tv", "video", "bluray", "dvr", "next", "previous",
                "eject", "remote", "games")) return "Media";
            // "icKeypadRegular", the DefaultTile, lands here through "keypad".
            if (Contains(lower, "home", "room", "arrive", "leave", "sleep", "vehicle",
                "avatar", "intercom", "call", "keypad", "keyboard")) return "Home & rooms";
            // "time" already covers "timer", so both "icTimer" and "icTimeRegular" land here.
            if (Contains(lower, "battery", "wifi", "power", "info", "question", "time",
                "timer", "calendar", "spinner", "checkmark", "checkbox", "star", "favourite",
                "bookmark", "thumbs")) return "Status";
            // The last and broadest group, reached only by names that no earlier group claimed,
            // such as "icArrowLeft" or "icBackToTop".
            if (Contains(lower, "arrow", "chevron", "back", "expand", "collapse",
                "dropdown", "zoom", "grid", "list", "search", "left", "right", "close",
                "dismiss", "clear")) return "Navigation";
            // Names with none of the keywords, such as "icPlaceholder" or "icCrestronLogo", end up
            // here.
            return "Other";
        }

        /// <summary>True when any keyword occurs anywhere in the name.</summary>
        private static bool Contains(string name, params string[] keywords)
        {
            // Uses ordinal IndexOf on the already-lowercased name; an empty keyword list makes Any
            // return false.
            return keywords.Any(keyword => name.IndexOf(keyword, StringComparison.Ordinal) >= 0);
        }

        /// <summary>Every icon name bucketed by category, names sorted.</summary>
        public static IDictionary<string, IList<string>> ByCategory() =>
            All.GroupBy(Category)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key,
                    group => (IList<string>)group.OrderBy(icon => icon, StringComparer.Ordinal).ToList());
    }
}
