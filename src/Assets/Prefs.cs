using System;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Player preferences. Quality-of-life, not guardrails: every one of
    /// these changes the chrome, never the experience of shaping a puppet.
    /// The accessibility features are here because being comfortable
    /// matters more to those who need them; the QoL ones because claiming
    /// an area and holding a cursor position are reasonable wishes.
    ///
    /// Stored in PlayerPrefs.
    /// </summary>
    public static class Prefs
    {
        /// <summary>
        /// Raised only after a value actually changes and has been saved.
        /// </summary>
        public static event Action Changed;

        const string CapsKey = "keyCaps";
        const string RingKey = "cursorRing";
        const string HandedKey = "leftHanded";
        const string HintsKey = "hintsAndTour";
        const string TextKey = "textSize";

        public static bool KeyCaps
        {
            get => Get(CapsKey, true);
            set => Set(CapsKey, value);
        }

        /// <summary>A ring under the cursor; thumbs have no equivalent.</summary>
        public static bool CursorRing
        {
            // Defaults to off on mobile and on elsewhere, until the player sets it.
            get => Get(RingKey, !PlatformRuntime.Mobile);
            set => Set(RingKey, value);
        }

        /// <summary>Handle on the left, thumb buttons above it.</summary>
        public static bool LeftHanded
        {
            get => Get(HandedKey, false);
            set => Set(HandedKey, value);
        }

        /// <summary>
        /// Word, hover and menu hints plus the guided tour. Off for those
        /// who have learned, without losing the controls themselves.
        /// </summary>
        public static bool HintsAndTour
        {
            get => Get(HintsKey, true);
            set => Set(HintsKey, value);
        }

        /// <summary>
        /// 0 follows the system's size; 100/125/150 override it — the ask
        /// of players who mostly need bigger text.
        /// </summary>
        public static int TextSize
        {
            // A stored number that is not 100, 125 or 150 reads as 0, which follows the system's
            // size.
            get => ValidTextSize(PlayerPrefs.GetInt(TextKey, 0));
            set
            {
                var valid = ValidTextSize(value);
                // Compared after validation, so setting 200 while nothing is stored reads 0
                // against 0 and neither writes nor raises Changed.
                if (TextSize == valid) return;
                PlayerPrefs.SetInt(TextKey, valid);
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        public static int ValidTextSize(int value) =>
            value is 100 or 125 or 150 ? value : 0;

        /// <summary>
        /// The matching scale for the game's canvases: the system's scale
        /// (1 where it is not finite) or the chosen size, kept within 1..1.5.
        /// </summary>
        public static float TextScale(float systemScale) =>
            Mathf.Clamp(TextSize == 0
                ? (float.IsFinite(systemScale) ? systemScale : 1f)
                : TextSize / 100f, 1f, 1.5f);

        /// <summary>
        /// Any stored number other than 1 reads as false.
        /// </summary>
        static bool Get(string key, bool fallback) =>
            PlayerPrefs.GetInt(key, fallback ? 1 : 0) == 1;

        /// <summary>
        /// An unchanged value is no change: the chrome rebuilds on Changed.
        /// </summary>
        static void Set(string key, bool value)
        {
            // Without the HasKey check an absent key would read back as the new value itself and
            // the first explicit set would be skipped. With it, the first set is always stored and
            // raises Changed, even when it matches the default.
            if (PlayerPrefs.HasKey(key) && Get(key, value) == value) return;
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
