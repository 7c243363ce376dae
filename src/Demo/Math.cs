/*
 * Static math helpers: one shared random generator, a two-value maximum, and float wrappers that
 * compute sine and cosine through System.Math.
 */
namespace Syvidor.Demo
{
    public class Math
    {
        static System.Random random = new System.Random();

        public static double Random()
        {
            return random.NextDouble();
        }

        public static double max(double a, double b)
        {
            // Ties and NaN comparisons fail this test, so b is returned.
            if(a > b)
            {
                return a;
            }
            return b;
        }

        public static float sin(float a)
        {
            return (float)System.Math.Sin(a);
        }

        public static float cos(float a)
        {
            return (float)System.Math.Cos(a);
        }
    }
}
