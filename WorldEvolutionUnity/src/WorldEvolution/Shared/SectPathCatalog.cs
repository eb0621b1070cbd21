using System;

namespace WorldEvolution.Shared
{
    /// <summary>
    /// Fixed authored catalog of the sect paths; Names is indexed by the SectPath value.
    /// </summary>
    public static class SectPathCatalog
    {
        public static readonly string[] Names = new[] { "仙道", "魔道" };

        static readonly string[] Descriptions = new[]
        {
            "守正修身，重传承与盟约，警惕魔道扩张。",
            "行事无忌，倾向主动征伐，以战养道。"
        };

        public static bool IsValid(SectPath path)
        {
            return (int)path >= 0 && (int)path < Names.Length;
        }

        static int Index(SectPath path)
        {
            return IsValid(path) ? (int)path : 0;
        }

        public static string Name(SectPath path) { return Names[Index(path)]; }
        public static string Description(SectPath path) { return Descriptions[Index(path)]; }

        /// <summary>Accepts the enum name (as the bridge sends it) or the Chinese name.</summary>
        public static bool TryParse(string value, out SectPath path)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                path = (SectPath)i;
                if (value == path.ToString() || value == Names[i]) return true;
            }
            path = SectPath.Immortal;
            return false;
        }

        /// <summary>Maps the free-text religion of older saves to a path: anything naming 魔 is demonic.</summary>
        public static SectPath FromLegacyReligion(string religion)
        {
            SectPath path;
            if (TryParse(religion, out path)) return path;
            return religion != null && religion.IndexOf("魔", StringComparison.Ordinal) >= 0 ? SectPath.Demonic : SectPath.Immortal;
        }
    }
}
