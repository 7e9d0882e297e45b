/*
 * Fills an existing array of one, two or three dimensions with the values 0, 1, 2 and so on in
 * row-major order, and returns the same array instance so the call can be chained.
 */
namespace SyriVik
{
	/// <summary>
	/// Primarily used to set fake data for Buffers.
	/// </summary>
    public static class ArrayInitializerExtenions
    {
        public static double[] InitializeArray (this double[] doubles)
        {
            double fakeData = 0;
            for (int i = 0; i < doubles.GetLength(0); i++)
            {
                doubles[i] = fakeData;
                fakeData += 1;
            }
            return doubles;
        }

        /// <summary>
        /// The last index moves fastest, so a 2 by 3 array becomes the rows [0, 1, 2] and [3, 4,
        /// 5].
        /// </summary>
        public static double[,] InitializeArray (this double[,] doubles)
        {
            double fakeData = 0;
            for (int i = 0; i < doubles.GetLength (0); i++)
            {
                for (int j = 0; j < doubles.GetLength (1); j++)
                {
                    doubles[i, j] = fakeData;
                    fakeData += 1;
                }
            }
            return doubles;
        }

        /// <summary>
        /// Without this on the parameter, this overload is called as
        /// ArrayInitializerExtenions.InitializeArray(array), not as an extension method.
        /// </summary>
        public static double[,,] InitializeArray (double[,,] doubles)
        {
            double fakeData = 0;
            for (int i = 0; i < doubles.GetLength (0); i++)
            {
                for (int j = 0; j < doubles.GetLength (1); j++)
                {
                    for (int k = 0; k < doubles.GetLength (2); k++)
                    {
                        doubles[i, j, k] = fakeData;
                        fakeData += 1;
                    }
                }
            }
            return doubles;
        }
    }
}
