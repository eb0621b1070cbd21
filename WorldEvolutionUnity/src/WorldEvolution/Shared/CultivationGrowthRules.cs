/*
 * Computes monthly cultivation gain as the product of the spirit and talent factors and the elder
 * and policy bonuses. For example, spirit 40 and talent 40 give 1.1 × 1.0 = 1.1, or about 1.771
 * with both bonuses.
 */
namespace WorldEvolution.Shared
{
    /// <summary>
    /// Pure growth model for the no-dantian prototype.
    /// </summary>
    public static class CultivationGrowthRules
    {
        public const double ElderMultiplier = 1.15;
        public const double TrainingPolicyMultiplier = 1.40;

        public static double SpiritFactor(double spiritEnergy)
        {
            return 0.6 + spiritEnergy / 80.0;
        }

        public static double TalentFactor(double talent)
        {
            return 0.6 + talent / 100.0;
        }

        public static double MonthlyGain(double spiritEnergy, double talent, bool hasSectElder, bool trainingPolicy)
        {
            return SpiritFactor(spiritEnergy) * TalentFactor(talent) *
                (hasSectElder ? ElderMultiplier : 1.0) *
                (trainingPolicy ? TrainingPolicyMultiplier : 1.0);
        }

        public static double BreakthroughChance(double talent)
        {
            // Not clamped: talent 100 gives 0.9, and talent above 125 exceeds 1.
            return 0.5 + talent / 250.0;
        }
    }
}
