/*
 * Adds extension methods that copy a sequence into a new SequentialDataCache, one Add per item,
 * stored either in a given file or in a temporary file.
 */
using SyriVik.Collections.DataCache;

namespace SyriVik.Collections.DataCache
{
    public static class SequentialDataCacheExtensions
    {
        /// <summary>
        /// Returns the cache's stored count without reading any items.
        /// </summary>
        public static int Count<T>(this ISequentialDataCache<T> sequentialDataCache) 
        {
            return sequentialDataCache.Count;
        }

        /// <summary>
        /// Always deletes the file on close. Items are written in enumeration order, and an
        /// exception mid-way closes the cache.
        /// </summary>
        public static ISequentialDataCache<T> ToSequentialDataCache<T>(this System.Collections.Generic.IEnumerable<T> enumerable, string path, int pageSizeLimit = SequentialDataCacheStructures.StructConstants.DataOffsetsCapacity) where T : class
        {
            var sequentialDataCache = SequentialDataCache<T>.Initialize(path, pageSizeLimit, true);
            try
            {
                foreach (var o in enumerable)
                {
                    sequentialDataCache.Add(o);
                }
            }
            catch
            {
                // The caller never receives the cache, so closing it here releases both file
                // streams and deletes the file before the exception propagates.
                sequentialDataCache.Close();
                throw;
            }
            return sequentialDataCache;
        }

        /// <summary>
        /// Uses a temporary file from Initialize(pageSizeLimit, deleteOnClose), and a failure
        /// during enumeration or Add closes the cache, which removes that file only when
        /// deleteOnClose is true.
        /// </summary>
        public static ISequentialDataCache<T> ToSequentialDataCache<T>(this System.Collections.Generic.IEnumerable<T> enumerable, int pageSizeLimit = SequentialDataCacheStructures.StructConstants.DataOffsetsCapacity, bool deleteOnClose = true) where T : class
        {
            var sequentialDataCache = SequentialDataCache<T>.Initialize(pageSizeLimit, deleteOnClose);
            try
            {
                foreach (var o in enumerable)
                {
                    sequentialDataCache.Add(o);
                }
            }
            catch
            {
                sequentialDataCache.Close();
                throw;
            }
            return sequentialDataCache;
        }
    }
}
