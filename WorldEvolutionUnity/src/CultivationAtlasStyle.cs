namespace WorldEvolution.Unity
{
    using UnityEngine;

    // Ink-on-paper palette for the cultivation atlas: paper, sea, border, river
    // and cinnabar inks, the paper shader settings, and muted sect colours.
    internal static class CultivationAtlasStyle
    {
        internal static readonly Color Paper = new Color32(245, 240, 220, 255);
        internal static readonly Color Sea = new Color32(206, 219, 211, 255);
        internal static readonly Color BorderInk = new Color32(70, 67, 50, 255);
        internal static readonly Color RiverInk = new Color32(53, 122, 133, 255);
        internal static readonly Color Cinnabar = new Color32(170, 63, 42, 255);
        internal static readonly Vector4 PaperSettings = new Vector4(
            0.910784f, 0.66f, 1.15f, 0f);

        /// <summary>
        /// Hue stops and Pigments must stay the same length and in step; the first and last
        /// pigments match so red wraps around at hue 0 and 1.
        /// </summary>
        private static readonly float[] Hues = { 0f, .10f, .17f, .32f, .46f, .55f, .65f, .78f, .90f, 1f };
        private static readonly Color[] Pigments =
        {
            new Color32(199, 105, 87, 255), new Color32(214, 155, 76, 255),
            new Color32(215, 191, 93, 255), new Color32(139, 171, 94, 255),
            new Color32(80, 151, 126, 255), new Color32(83, 141, 173, 255),
            new Color32(112, 136, 186, 255), new Color32(154, 122, 183, 255),
            new Color32(194, 113, 145, 255), new Color32(199, 105, 87, 255)
        };

        /// <summary>
        /// Maps a representative colour onto a muted pigment wheel: the hue picks a blend between
        /// neighbouring pigments, and low saturation fades the result toward an aged paper tone.
        /// </summary>
        internal static Color SectColor(Color representative)
        {
            float hue, saturation, value;
            Color.RGBToHSV(representative, out hue, out saturation, out value);
            // Only the hue picks the pigment. Brightness lightens the aged paper
            // tone at most a fifth of the way to Paper, and saturation sets how
            // strongly the pigment shows over it, so sects read as muted washes.
            Color agedPaper = Color.Lerp(
                new Color32(203, 198, 181, 255), Paper, value * .20f);
            // Hues runs from 0 to 1 and always ends at 1, so any hue from RGBToHSV matches here;
            // the fallback return is only reached when no stop is crossed.
            for (int i = 1; i < Hues.Length; i++)
            {
                if (hue <= Hues[i])
                {
                    // Example: hue 0.25 lies between stops .17 and .32, so InverseLerp gives about
                    // 0.53 and the pigment sits roughly halfway from yellow to green.
                    Color pigment = Color.Lerp(
                        Pigments[i - 1], Pigments[i],
                        Mathf.InverseLerp(Hues[i - 1], Hues[i], hue));
                    // Saturation at or above 0.40 gives the full pigment; greys (saturation 0)
                    // return only the aged paper tone.
                    return Color.Lerp(agedPaper, pigment,
                        Mathf.SmoothStep(0f, 1f, saturation / .40f));
                }
            }
            return Pigments[0];
        }
    }
}
