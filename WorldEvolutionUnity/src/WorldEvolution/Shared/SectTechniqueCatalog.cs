using System;

namespace WorldEvolution.Shared
{
    /// <summary>
    /// Fixed authored catalog of the five sect technique grades (0–4). Grade -1 stands for a sect without a
    /// technique.
    /// </summary>
    public static class SectTechniqueCatalog
    {
        public const int MaxGrade = 4;

        static readonly string[] GradeNames = new[] { "黄阶", "玄阶", "地阶", "天阶", "仙阶" };

        static readonly double[] GrowthMultipliers = new[] { 1.1, 1.25, 1.5, 1.8, 2.2 };

        public static bool IsValid(int grade)
        {
            return grade >= 0 && grade <= MaxGrade;
        }

        static int Index(int grade)
        {
            // Out-of-range grades are clamped to the nearest grade instead of throwing.
            return Math.Max(0, Math.Min(MaxGrade, grade));
        }

        public static string GradeName(int grade) { return GradeNames[Index(grade)]; }

        /// <summary>Cultivation speed factor of a sect's primary technique; no technique gives ×1.</summary>
        public static double GrowthMultiplier(int grade)
        {
            return grade < 0 ? 1.0 : GrowthMultipliers[Index(grade)];
        }

        /// <summary>
        /// The highest grade a cultivator of this realm can create or raise a technique to: one grade per two realms,
        /// so golden core reaches 地阶 and 悟道 and above reach 仙阶.
        /// </summary>
        public static int InnovationGradeLimit(int realm)
        {
            return Index((realm + 1) / 2);
        }
    }
}
