/*
 * Checks that InitializeArray fills double arrays of one to three dimensions with each element's
 * row-major position, whether called as an extension or as a static method.
 */
using Xunit;

namespace SyriVik.Tests
{
    public class ArrayInitializerTests
    {
        [Fact]
        public void InitializeArray_FillsInIndexOrder()
        {
            Assert.Equal(new double[] { 0, 1, 2 }, new double[3].InitializeArray());

            var two = new double[2, 3].InitializeArray();
            Assert.Equal(3, two[1, 0]);
            Assert.Equal(5, two[1, 2]);

            var three = ArrayInitializerExtenions.InitializeArray(new double[2, 3, 4]);
            Assert.Equal(1, three[0, 0, 1]);
            Assert.Equal(4, three[0, 1, 0]);
            Assert.Equal(12, three[1, 0, 0]);
            // For a [2,3,4] array, element [1,2,3] is 1*12 + 2*4 + 3 = 23.
            Assert.Equal(23, three[1, 2, 3]);
        }
    }
}
