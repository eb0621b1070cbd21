/*
 * Recolors country names inside plain text with rich-text highlight tags. It also wraps Unity
 * IMGUI labels, buttons, toggles and boxes so their text is drawn by AtlasTmpText instead of the
 * native renderer. Highlight caches each result by text and the two favored country ids, and
 * clears that cache whenever the country array differs from its last snapshot. The AtlasText and
 * AtlasTextLayout controls run the native control with its text made transparent during repaint,
 * so background, sizing and input stay native, then draw the text over the same rectangle.
 * Controls with an image or no text, or when AtlasTmpText is unavailable, fall back to the plain
 * IMGUI call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Turns a country's color string into display colors and marks up country names in text,
    /// holding shared static state for all callers.
    /// </summary>
    internal static class AtlasCountryIdentity
    {
        /// <summary>
        /// Returned by IdentityColor when the color string is blank or cannot be parsed.
        /// </summary>
        private static readonly Color FallbackColor = new Color(0.40f, 0.46f, 0.43f, 1f);
        /// <summary>
        /// Copy of the id, name and color of each country from the last Highlight call, used to
        /// tell whether cached results are still valid.
        /// </summary>
        private static CountryStamp[] countrySnapshot = new CountryStamp[0];

        /// <summary>
        /// Highlighted strings keyed by input text plus the primary and other country ids.
        /// </summary>
        private static readonly Dictionary<HighlightKey, string> cache =
            new Dictionary<HighlightKey, string>();
        /// <summary>
        /// Keys in insertion order, so the oldest entry is evicted first once the cache is full.
        /// </summary>
        private static readonly Queue<HighlightKey> cacheOrder = new Queue<HighlightKey>();
        private const int CacheLimit = 512;

        /// <summary>
        /// Accepts whatever ColorUtility.TryParseHtmlString accepts after trimming, and forces
        /// alpha to 1 so a translucent input color never fades the highlight.
        /// </summary>
        internal static Color IdentityColor(string color)
        {
            Color parsed;
            if (string.IsNullOrWhiteSpace(color) ||
                !ColorUtility.TryParseHtmlString(color.Trim(), out parsed))
                return FallbackColor;
            parsed.a = 1f;
            return parsed;
        }

        /// <summary>
        /// Pale tint used behind a name: 68% of the way to white, so pure red (1,0,0) becomes (1,
        /// 0.68, 0.68).
        /// </summary>
        internal static Color Background(string color)
        {
            return Color.Lerp(IdentityColor(color), Color.white, 0.68f);
        }

        /// <summary>
        /// Wraps every occurrence of a country name in plainText in mark and color tags built from
        /// that country's color, escaping all other characters, and returns a cached copy when the
        /// same request repeats.
        /// </summary>
        internal static string Highlight(
            string plainText, CountryData[] countries, int primaryCountryId = 0, int otherCountryId = 0)
        {
            // Null becomes an empty string and an empty string is returned unchanged, before any
            // cache or snapshot work.
            if (string.IsNullOrEmpty(plainText)) return plainText ?? "";
            // Runs before the cache lookup so entries built from older country data are cleared
            // and never returned.
            RefreshCountrySnapshot(countries);
            HighlightKey key = new HighlightKey(plainText, primaryCountryId, otherCountryId);
            string cached;
            if (cache.TryGetValue(key, out cached)) return cached;

            // Null countries and blank or whitespace names are dropped; a zero-length name would
            // match at every position without advancing the scan.
            List<CountryData> ordered = new List<CountryData>();
            if (countries != null)
                foreach (CountryData country in countries)
                    if (country != null && !string.IsNullOrWhiteSpace(country.name))
                        ordered.Add(country);
            // Longest names first, so when one name is a prefix of another ("Vale" and "Valeria"),
            // text reading "Valeria" takes the longer match instead of splitting after "Vale".
            ordered.Sort(delegate(CountryData a, CountryData b) {
                int width = b.name.Length.CompareTo(a.name.Length);
                if (width != 0) return width;
                // Among names of equal length, the primary country wins, then the other country,
                // then the lowest id, so duplicate names take the favored country's colors.
                int rank = Rank(a.id, primaryCountryId, otherCountryId)
                    .CompareTo(Rank(b.id, primaryCountryId, otherCountryId));
                return rank == 0 ? a.id.CompareTo(b.id) : rank;
            });

            // Initial capacity of the text length plus 64 characters for tags.
            StringBuilder builder = new StringBuilder(plainText.Length + 64);
            int index = 0;
            // Greedy left-to-right scan: matched characters are consumed, so highlights never
            // overlap, and matching is ordinal and case-sensitive with no word-boundary check, so
            // a name inside a longer word is highlighted too.
            while (index < plainText.Length)
            {
                CountryData match = null;
                foreach (CountryData country in ordered)
                {
                    // The remaining-length check keeps CompareOrdinal within the bounds of
                    // plainText.
                    if (country.name.Length <= plainText.Length - index &&
                        string.CompareOrdinal(plainText, index, country.name, 0, country.name.Length) == 0)
                    { match = country; break; }
                }
                // No name starts here, so one escaped character is copied and the scan moves on by
                // one.
                if (match == null) { AppendLiteral(builder, plainText[index++]); continue; }
                // Text color is the identity color 72% of the way to black, so (1,0,0) becomes
                // (0.28,0,0) ink on the pale background.
                Color ink = Color.Lerp(IdentityColor(match.color), Color.black, 0.72f);
                // ToHtmlStringRGBA yields eight hex digits without a leading '#', so the '#' is
                // written here; mark sets the background and color sets the glyphs.
                builder.Append("<mark=#").Append(ColorUtility.ToHtmlStringRGBA(Background(match.color)))
                    .Append("><color=#").Append(ColorUtility.ToHtmlStringRGBA(ink)).Append('>');
                // The matched name's characters are escaped as well, since a name could itself
                // contain '<' or a backslash.
                for (int count = 0; count < match.name.Length; count++)
                    AppendLiteral(builder, plainText[index++]);
                builder.Append("</color></mark>");
            }
            string result = builder.ToString();
            // Evicts the oldest key once 512 entries are stored, keeping the count at or below
            // CacheLimit; the new key cannot already be present because the lookup above missed.
            if (cache.Count == CacheLimit) cache.Remove(cacheOrder.Dequeue());
            cache.Add(key, result);
            cacheOrder.Enqueue(key);
            return result;
        }
        /// <summary>
        /// Compares the array element by element with the snapshot and, on any difference in
        /// length, order, nullness, id, name or color, rebuilds the snapshot and empties the cache.
        /// </summary>
        private static void RefreshCountrySnapshot(CountryData[] countries)
        {
            int count = countries == null ? 0 : countries.Length;
            bool unchanged = countrySnapshot.Length == count;
            // Stops at the first mismatch.
            for (int i = 0; unchanged && i < count; i++)
                unchanged = countrySnapshot[i].Matches(countries[i]);
            if (unchanged) return;
            // The snapshot keeps its own copies of id, name and color, so later edits to a
            // CountryData object's fields are detected on the next call.
            countrySnapshot = new CountryStamp[count];
            for (int i = 0; i < count; i++) countrySnapshot[i] = new CountryStamp(countries[i]);
            cache.Clear();
            cacheOrder.Clear();
        }
        /// <summary>
        /// Per-country record of the fields that affect highlighting, including whether the slot
        /// was null.
        /// </summary>
        private struct CountryStamp
        {
            private readonly int id; private readonly string name, color; private readonly bool missing;
            internal CountryStamp(CountryData country)
            { missing = country == null; id = missing ? 0 : country.id; name = missing ? null : country.name;
              color = missing ? null : country.color; }
            /// <summary>
            /// A null slot matches only a stamp taken from null; otherwise id, name and color must
            /// all be equal.
            /// </summary>
            internal bool Matches(CountryData country)
            { return country == null ? missing : !missing && id == country.id && name == country.name && color == country.color; }
        }
        /// <summary>
        /// Cache key; text is never null because Highlight returns early for null or empty input.
        /// </summary>
        private struct HighlightKey : IEquatable<HighlightKey>
        {
            private readonly string text; private readonly int primary, other;
            internal HighlightKey(string text, int primary, int other) { this.text = text; this.primary = primary; this.other = other; }
            public bool Equals(HighlightKey value) { return text == value.text && primary == value.primary && other == value.other; }
            public override bool Equals(object value) { return value is HighlightKey && Equals((HighlightKey)value); }
            /// <summary>
            /// Multiplying by 397 between XORs mixes the three fields so keys differing only in ids
            /// usually hash apart.
            /// </summary>
            public override int GetHashCode() { return ((text.GetHashCode() * 397 ^ primary) * 397 ^ other); }
        }

        /// <summary>
        /// Sort rank: 0 for the primary country, 1 for the other, 2 for the rest; an id argument of
        /// 0 means no favored country, so id 0 is never promoted.
        /// </summary>
        private static int Rank(int id, int primary, int other)
        {
            if (primary != 0 && id == primary) return 0;
            return other != 0 && id == other ? 1 : 2;
        }
        /// <summary>
        /// Writes '&lt;' and backslash inside noparse tags so text cannot open a rich-text tag or
        /// be read by the renderer as anything but a literal character; all other characters are
        /// copied as is.
        /// </summary>
        private static void AppendLiteral(StringBuilder target, char value)
        {
            if (value == '<') target.Append("<noparse><</noparse>");
            else if (value == '\\') target.Append("<noparse>\\</noparse>");
            else target.Append(value);
        }
    }

    /// <summary>
    /// Rect-based replacements for GUI.Label, GUI.Button, GUI.Toggle and GUI.Box; string and
    /// style-name overloads build a GUIContent or look up the skin style and forward to the
    /// GUIStyle overload.
    /// </summary>
    internal static class AtlasText
    {
        public static void Label(Rect position, string text)
        { Label(position, new GUIContent(text), GUI.skin.label); }
        public static void Label(Rect position, string text, GUIStyle style)
        { Label(position, new GUIContent(text), style); }
        public static void Label(Rect position, string text, string style)
        { Label(position, new GUIContent(text), GUI.skin.GetStyle(style)); }
        public static void Label(Rect position, GUIContent content)
        { Label(position, content, GUI.skin.label); }
        public static void Label(Rect position, GUIContent content, string style)
        { Label(position, content, GUI.skin.GetStyle(style)); }
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        { Label(position, content, style, null, null); }
        /// <summary>
        /// displayText, when given, is drawn in place of content's text, which still sizes and
        /// drives the native label; displayStyle likewise replaces style for the drawn text only.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style,
            string displayText, GUIStyle displayStyle)
        {
            // Image content, empty text or no AtlasTmpText means the native label draws everything
            // itself.
            if (!ShouldDrawText(content)) { GUI.Label(position, content, style); return; }
            // The native call runs with transparent text during repaint, and the finally block
            // restores the previous content color even if the call throws, so later controls are
            // not left invisible.
            Color previousColor = GUI.contentColor;
            try { HideNativeText(); GUI.Label(position, content, style); }
            finally { GUI.contentColor = previousColor; }
            // Labels are not interactive, so no hover, pressed or on state is passed.
            Draw(position, displayText == null ? content : new GUIContent(displayText),
                displayStyle ?? style, false, false);
        }
        public static void Label(Rect position, Texture image)
        { GUI.Label(position, image); }
        public static void Label(Rect position, Texture image, GUIStyle style)
        { GUI.Label(position, image, style); }
        public static void Label(Rect position, Texture image, string style)
        { GUI.Label(position, image, style); }
        public static bool Button(Rect position, string text)
        { return Button(position, new GUIContent(text), GUI.skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style)
        { return Button(position, new GUIContent(text), style); }
        public static bool Button(Rect position, string text, string style)
        { return Button(position, new GUIContent(text), GUI.skin.GetStyle(style)); }
        public static bool Button(Rect position, GUIContent content)
        { return Button(position, content, GUI.skin.button); }
        public static bool Button(Rect position, GUIContent content, string style)
        { return Button(position, content, GUI.skin.GetStyle(style)); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        { return Button(position, content, style, null, null); }
        /// <summary>
        /// Drawing and click handling are delegated to AtlasUiMotionControls with both the native
        /// content and the content to display.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style,
            string displayText, GUIStyle displayStyle)
        {
            return AtlasUiMotionControls.Button(position, content, style,
                displayText == null ? content : new GUIContent(displayText), displayStyle ?? style, null);
        }
        /// <summary>
        /// Lets the caller supply a background drawer for the button rectangle, with the same
        /// content used for native handling and display.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style,
            Action<Rect> drawBackground)
        {
            return AtlasUiMotionControls.Button(position, content, style, content, style, drawBackground);
        }
        public static bool Button(Rect position, Texture image)
        { return Button(position, new GUIContent(image), GUI.skin.button); }
        public static bool Button(Rect position, Texture image, GUIStyle style)
        { return Button(position, new GUIContent(image), style); }
        public static bool Button(Rect position, Texture image, string style)
        { return Button(position, new GUIContent(image), GUI.skin.GetStyle(style)); }
        public static bool Toggle(Rect position, bool value, string text)
        { return Toggle(position, value, new GUIContent(text), GUI.skin.toggle); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        { return Toggle(position, value, new GUIContent(text), style); }
        public static bool Toggle(Rect position, bool value, string text, string style)
        { return Toggle(position, value, new GUIContent(text), GUI.skin.GetStyle(style)); }
        public static bool Toggle(Rect position, bool value, GUIContent content)
        { return Toggle(position, value, content, GUI.skin.toggle); }
        public static bool Toggle(Rect position, bool value, GUIContent content, string style)
        { return Toggle(position, value, content, GUI.skin.GetStyle(style)); }
        /// <summary>
        /// Hides native text, runs the native toggle, then draws the text with the returned state
        /// so the drawn on-state matches the value handed back in the same event.
        /// </summary>
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            if (!ShouldDrawText(content))
                return AtlasUiMotionControls.ToggleResult(value, GUI.Toggle(position, value, content, style));
            Color previousColor = GUI.contentColor;
            bool result;
            try { HideNativeText(); result = GUI.Toggle(position, value, content, style); }
            finally { GUI.contentColor = previousColor; }
            Draw(position, content, style, true, result);
            // Both the old and the new value go to AtlasUiMotionControls.ToggleResult, which gives
            // the final return value.
            return AtlasUiMotionControls.ToggleResult(value, result);
        }
        public static bool Toggle(Rect position, bool value, Texture image)
        { return Toggle(position, value, new GUIContent(image), GUI.skin.toggle); }
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style)
        { return Toggle(position, value, new GUIContent(image), style); }
        public static bool Toggle(Rect position, bool value, Texture image, string style)
        { return Toggle(position, value, new GUIContent(image), GUI.skin.GetStyle(style)); }
        public static void Box(Rect position, string text)
        { Box(position, new GUIContent(text), GUI.skin.box); }
        public static void Box(Rect position, string text, GUIStyle style)
        { Box(position, new GUIContent(text), style); }
        public static void Box(Rect position, string text, string style)
        { Box(position, new GUIContent(text), GUI.skin.GetStyle(style)); }
        public static void Box(Rect position, GUIContent content)
        { Box(position, content, GUI.skin.box); }
        public static void Box(Rect position, GUIContent content, string style)
        { Box(position, content, GUI.skin.GetStyle(style)); }
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            if (!ShouldDrawText(content)) { GUI.Box(position, content, style); return; }
            Color previousColor = GUI.contentColor;
            try { HideNativeText(); GUI.Box(position, content, style); }
            finally { GUI.contentColor = previousColor; }
            Draw(position, content, style, false, false);
        }
        public static void Box(Rect position, Texture image)
        { GUI.Box(position, image); }
        public static void Box(Rect position, Texture image, GUIStyle style)
        { GUI.Box(position, image, style); }
        public static void Box(Rect position, Texture image, string style)
        { GUI.Box(position, image, style); }

        /// <summary>
        /// Custom drawing applies only when AtlasTmpText is available and content is non-null,
        /// text-only and non-empty.
        /// </summary>
        internal static bool ShouldDrawText(GUIContent content)
        { return AtlasTmpText.Available && content != null && content.image == null &&
            !string.IsNullOrEmpty(content.text); }
        /// <summary>
        /// Only the repaint event renders anything, so other events keep the content color
        /// untouched.
        /// </summary>
        internal static void HideNativeText()
        { if (Event.current.type == EventType.Repaint) GUI.contentColor = Color.clear; }
        /// <summary>
        /// Draws content.text over the rectangle during repaint only; hover needs an interactive,
        /// enabled control under the mouse.
        /// </summary>
        internal static void Draw(Rect position, GUIContent content, GUIStyle style,
            bool interactive, bool on)
        {
            if (Event.current.type != EventType.Repaint) return;
            bool hover = interactive && GUI.enabled && position.Contains(Event.current.mousePosition);
            // Pressed also requires GUIUtility.hotControl to be nonzero, meaning some control has
            // captured the mouse.
            bool pressed = interactive && hover && GUIUtility.hotControl != 0;
            AtlasTmpText.Draw(position, content.text, style, hover, pressed, on);
        }
    }

    /// <summary>
    /// GUILayout counterparts of AtlasText: the native layout control reserves the space and the
    /// text is drawn over the rectangle it received.
    /// </summary>
    internal static class AtlasTextLayout
    {
        public static void Label(string text, params GUILayoutOption[] options)
        { Label(new GUIContent(text), GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        { Label(new GUIContent(text), style, options); }
        public static void Label(string text, string style, params GUILayoutOption[] options)
        { Label(new GUIContent(text), GUI.skin.GetStyle(style), options); }
        public static void Label(GUIContent content, params GUILayoutOption[] options)
        { Label(content, GUI.skin.label, options); }
        public static void Label(GUIContent content, string style, params GUILayoutOption[] options)
        { Label(content, GUI.skin.GetStyle(style), options); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        { Label(content, style, null, null, options); }
        /// <summary>
        /// Native label sizing uses content and style, while displayText and displayStyle, when
        /// set, are what AtlasTmpText draws into that space.
        /// </summary>
        public static void Label(GUIContent content, GUIStyle style,
            string displayText, GUIStyle displayStyle, params GUILayoutOption[] options)
        {
            if (!AtlasText.ShouldDrawText(content)) { GUILayout.Label(content, style, options); return; }
            Color previousColor = GUI.contentColor;
            try { AtlasText.HideNativeText(); GUILayout.Label(content, style, options); }
            finally { GUI.contentColor = previousColor; }
            // DrawLast uses the rectangle of the label just laid out.
            DrawLast(displayText == null ? content : new GUIContent(displayText),
                displayStyle ?? style, false, false);
        }
        public static void Label(Texture image, params GUILayoutOption[] options)
        { GUILayout.Label(image, options); }
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options)
        { GUILayout.Label(image, style, options); }
        public static void Label(Texture image, string style, params GUILayoutOption[] options)
        { GUILayout.Label(image, style, options); }
        public static bool Button(string text, params GUILayoutOption[] options)
        { return Button(new GUIContent(text), GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        { return Button(new GUIContent(text), style, options); }
        public static bool Button(string text, string style, params GUILayoutOption[] options)
        { return Button(new GUIContent(text), GUI.skin.GetStyle(style), options); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        { return Button(content, GUI.skin.button, options); }
        public static bool Button(GUIContent content, string style, params GUILayoutOption[] options)
        { return Button(content, GUI.skin.GetStyle(style), options); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        { return Button(content, style, null, null, options); }
        /// <summary>
        /// Reserves a layout rectangle once and passes it to the rect-based button, so layout,
        /// input and drawing share the same area.
        /// </summary>
        public static bool Button(GUIContent content, GUIStyle style, string displayText,
            GUIStyle displayStyle, params GUILayoutOption[] options)
        {
            Rect rect = GUILayoutUtility.GetRect(content, style, options);
            return AtlasText.Button(rect, content, style, displayText, displayStyle);
        }
        public static bool Button(Texture image, params GUILayoutOption[] options)
        { return Button(new GUIContent(image), GUI.skin.button, options); }
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options)
        { return Button(new GUIContent(image), style, options); }
        public static bool Button(Texture image, string style, params GUILayoutOption[] options)
        { return Button(new GUIContent(image), GUI.skin.GetStyle(style), options); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        { return Toggle(value, new GUIContent(text), GUI.skin.toggle, options); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        { return Toggle(value, new GUIContent(text), style, options); }
        public static bool Toggle(bool value, string text, string style, params GUILayoutOption[] options)
        { return Toggle(value, new GUIContent(text), GUI.skin.GetStyle(style), options); }
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options)
        { return Toggle(value, content, GUI.skin.toggle, options); }
        public static bool Toggle(bool value, GUIContent content, string style,
            params GUILayoutOption[] options)
        { return Toggle(value, content, GUI.skin.GetStyle(style), options); }
        /// <summary>
        /// Same hide, native call, restore and draw sequence as AtlasText.Toggle, using the last
        /// layout rectangle.
        /// </summary>
        public static bool Toggle(bool value, GUIContent content, GUIStyle style,
            params GUILayoutOption[] options)
        {
            if (!AtlasText.ShouldDrawText(content))
                return AtlasUiMotionControls.ToggleResult(value, GUILayout.Toggle(value, content, style, options));
            Color previousColor = GUI.contentColor;
            bool result;
            try { AtlasText.HideNativeText(); result = GUILayout.Toggle(value, content, style, options); }
            finally { GUI.contentColor = previousColor; }
            // Drawn with the toggle's new value so the text state matches the returned result.
            DrawLast(content, style, true, result);
            return AtlasUiMotionControls.ToggleResult(value, result);
        }
        public static bool Toggle(bool value, Texture image, params GUILayoutOption[] options)
        { return Toggle(value, new GUIContent(image), GUI.skin.toggle, options); }
        public static bool Toggle(bool value, Texture image, GUIStyle style,
            params GUILayoutOption[] options)
        { return Toggle(value, new GUIContent(image), style, options); }
        public static bool Toggle(bool value, Texture image, string style,
            params GUILayoutOption[] options)
        { return Toggle(value, new GUIContent(image), GUI.skin.GetStyle(style), options); }
        public static void Box(string text, params GUILayoutOption[] options)
        { Box(new GUIContent(text), GUI.skin.box, options); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        { Box(new GUIContent(text), style, options); }
        public static void Box(string text, string style, params GUILayoutOption[] options)
        { Box(new GUIContent(text), GUI.skin.GetStyle(style), options); }
        public static void Box(GUIContent content, params GUILayoutOption[] options)
        { Box(content, GUI.skin.box, options); }
        public static void Box(GUIContent content, string style, params GUILayoutOption[] options)
        { Box(content, GUI.skin.GetStyle(style), options); }
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            if (!AtlasText.ShouldDrawText(content)) { GUILayout.Box(content, style, options); return; }
            Color previousColor = GUI.contentColor;
            try { AtlasText.HideNativeText(); GUILayout.Box(content, style, options); }
            finally { GUI.contentColor = previousColor; }
            DrawLast(content, style, false, false);
        }
        public static void Box(Texture image, params GUILayoutOption[] options)
        { GUILayout.Box(image, options); }
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options)
        { GUILayout.Box(image, style, options); }
        public static void Box(Texture image, string style, params GUILayoutOption[] options)
        { GUILayout.Box(image, style, options); }
        /// <summary>
        /// GetLastRect is only queried during repaint, after layout has assigned real rectangles.
        /// </summary>
        private static void DrawLast(GUIContent content, GUIStyle style, bool interactive, bool on)
        { if (Event.current.type == EventType.Repaint) AtlasText.Draw(GUILayoutUtility.GetLastRect(), content, style, interactive, on); }
    }
}
