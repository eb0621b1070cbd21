using System;

namespace WorldEvolution.Shared
{
    /// <summary>
    /// Fixed authored catalog of the sect dispositions; Names is indexed by the SectDisposition value.
    /// </summary>
    public static class SectDispositionCatalog
    {
        public static readonly string[] Names = new[] { "均衡", "守成", "扩张", "交好", "潜修" };

        static readonly string[] Descriptions = new[]
        {
            "经营、修炼、外交与征伐并重，依时势取舍。",
            "稳固山门与后方灵脉，少开战端。",
            "主动争夺灵脉与边境，乐于出征。",
            "结交邻宗、争取盟约，尽量以和为贵。",
            "保障门人潜修，积累突破实力，少问外事。"
        };

        /// <summary>Words in an older free-text style that point to each disposition, in Names order.</summary>
        static readonly string[][] LegacyWords = new[]
        {
            new string[0],
            new[] { "守", "稳", "隐" },
            new[] { "扩张", "征", "战", "霸", "侵" },
            new[] { "交", "盟", "和" },
            new[] { "修", "道", "学", "静" }
        };

        public static bool IsValid(SectDisposition disposition)
        {
            return (int)disposition >= 0 && (int)disposition < Names.Length;
        }

        static int Index(SectDisposition disposition)
        {
            return IsValid(disposition) ? (int)disposition : 0;
        }

        public static string Name(SectDisposition disposition) { return Names[Index(disposition)]; }
        public static string Description(SectDisposition disposition) { return Descriptions[Index(disposition)]; }

        /// <summary>Accepts the enum name (as the bridge sends it) or the Chinese name.</summary>
        public static bool TryParse(string value, out SectDisposition disposition)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                disposition = (SectDisposition)i;
                if (value == disposition.ToString() || value == Names[i]) return true;
            }
            disposition = SectDisposition.Balanced;
            return false;
        }

        /// <summary>
        /// Maps an older free-text style (a save's culture or a novel sect's style) to the first disposition whose
        /// words it contains; anything else is Balanced.
        /// </summary>
        public static SectDisposition FromLegacyStyle(string culture)
        {
            SectDisposition disposition;
            if (TryParse(culture, out disposition)) return disposition;
            if (string.IsNullOrEmpty(culture)) return SectDisposition.Balanced;
            for (int i = 1; i < LegacyWords.Length; i++)
                foreach (string word in LegacyWords[i])
                    if (culture.IndexOf(word, StringComparison.Ordinal) >= 0) return (SectDisposition)i;
            return SectDisposition.Balanced;
        }
    }
}
