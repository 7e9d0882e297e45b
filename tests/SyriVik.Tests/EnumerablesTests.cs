/*
 * Checks that the library's internal OrderBy sorts strings by length and keeps strings of equal
 * length in the order they were given.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SyriVik.Tests
{
    public class EnumerablesTests
    {
        [Fact]
        public void OrderByKeepsItemsWithEqualKeysInInputOrder()
        {
            // Enumerables is internal, and the test project sees it only through reflection.
            var orderBy = typeof(Disposable).Assembly.GetType("System.Linq.Enumerables")
                .GetMethod("OrderBy").MakeGenericMethod(typeof(string), typeof(int));
            var words = new[] { "ccc", "a", "bb", "b", "aa" };
            var sorted = (IEnumerable<string>)orderBy.Invoke(null, new object[] { words, new Func<string, int>(w => w.Length), Comparer<int>.Default });
            // Among the length-1 words, a stays before b, and among the length-2 words, bb stays
            // before aa, as in the input.
            Assert.Equal(new[] { "a", "b", "bb", "aa", "ccc" }, sorted);
        }
    }
}
