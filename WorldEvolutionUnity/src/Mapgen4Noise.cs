using System;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Seeded uniform generator for the Mapgen4 passes: the Park–Miller "minimal standard"
    /// multiplicative congruential generator, state = state × 48271 mod (2³¹ − 1).
    /// </summary>
    internal sealed class Mapgen4Random
    {
        private const long Modulus = 2147483647;
        private const long Multiplier = 48271;
        private long _state;

        internal Mapgen4Random(int seed)
        {
            // The state must lie in 1 .. Modulus − 1; zero would stay zero forever.
            _state = seed % Modulus;
            if (_state <= 0) _state += Modulus - 1;
        }

        /// <summary>The next value in [0, 1).</summary>
        internal double Next()
        {
            _state = _state * Multiplier % Modulus;
            return (_state - 1) / (double)(Modulus - 1);
        }
    }

    /// <summary>
    /// Two-dimensional simplex noise over a permutation shuffled by a Mapgen4Random. Values lie
    /// roughly in [−1, 1].
    /// </summary>
    internal sealed class Mapgen4SimplexNoise
    {
        // Skew factor (√3 − 1) / 2 maps the plane onto the square grid; unskew (3 − √3) / 6
        // maps it back, so each square splits into two equilateral-like triangles.
        private static readonly double Skew = 0.5 * (Math.Sqrt(3.0) - 1.0);
        private static readonly double Unskew = (3.0 - Math.Sqrt(3.0)) / 6.0;
        private static readonly double[] GradientX = { 1, -1, 1, -1, 1, -1, 1, -1, 0, 0, 0, 0 };
        private static readonly double[] GradientY = { 1, 1, -1, -1, 0, 0, 0, 0, 1, -1, 1, -1 };
        private readonly int[] _permutation = new int[512];

        internal Mapgen4SimplexNoise(Mapgen4Random random)
        {
            int[] table = new int[256];
            for (int i = 0; i < table.Length; i++) table[i] = i;
            // Fisher–Yates shuffle from the top down.
            for (int i = table.Length - 1; i > 0; i--)
            {
                int j = (int)(random.Next() * (i + 1));
                int swap = table[i]; table[i] = table[j]; table[j] = swap;
            }
            for (int i = 0; i < _permutation.Length; i++) _permutation[i] = table[i & 255];
        }

        internal double Sample(double x, double y)
        {
            double skewed = (x + y) * Skew;
            int i = (int)Math.Floor(x + skewed), j = (int)Math.Floor(y + skewed);
            double unskewed = (i + j) * Unskew;
            double x0 = x - (i - unskewed), y0 = y - (j - unskewed);
            // The lower triangle (x0 > y0) steps in x first, the upper one in y first.
            int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
            double x1 = x0 - i1 + Unskew, y1 = y0 - j1 + Unskew;
            double x2 = x0 - 1 + 2 * Unskew, y2 = y0 - 1 + 2 * Unskew;
            int ii = i & 255, jj = j & 255;
            double sum = Corner(_permutation[ii + _permutation[jj]], x0, y0)
                + Corner(_permutation[ii + i1 + _permutation[jj + j1]], x1, y1)
                + Corner(_permutation[ii + 1 + _permutation[jj + 1]], x2, y2);
            // 70 scales the summed corner kernels to about [−1, 1].
            return 70 * sum;
        }

        private static double Corner(int hash, double x, double y)
        {
            // Radial kernel (0.5 − r²)⁴ times the dot product with the corner's gradient.
            double falloff = 0.5 - x * x - y * y;
            if (falloff <= 0) return 0;
            int gradient = hash % 12;
            falloff *= falloff;
            return falloff * falloff * (GradientX[gradient] * x + GradientY[gradient] * y);
        }
    }
}
