/*
 * Checks SequentialDataCache<Item> end to end. Items added across fixed-size pages come back by
 * index and by enumeration, and Clear resets the cache. A closed file can be reopened and appended
 * to, and both temporary and named files are removed on dispose. Bad Initialize arguments are
 * refused, and NetSerializer writes items that read back one at a time from a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using SyriVik.Collections.DataCache;
using SyriVik.Serialization;
using Xunit;

namespace SyriVik.Tests
{
    /// <summary>
    /// ProtoContract and the numbered ProtoMember attributes let ProtoBuf serialize Item by field
    /// number.
    /// </summary>
    [ProtoContract]
    public class Item
    {
        [ProtoMember(1)] public int Id { get; set; }
        [ProtoMember(2)] public string Name { get; set; }
    }

    public class SequentialDataCacheTests
    {
        private static Item NewItem(int id) => new Item { Id = id, Name = "item " + id };

        private static int[] Ids(IEnumerable<Item> items) => items.Select(i => i.Id).ToArray();

        [Fact]
        public void ItemsAcrossPagesComeBackByIndexAndInOrder()
        {
            using (var cache = SequentialDataCache<Item>.Initialize(3, true))
            {
                // Seven items in pages of three fill two pages and leave one item on a third.
                for (int i = 0; i < 7; i++)
                    cache.Add(NewItem(i));
                Assert.Equal(7, cache.Count);
                Assert.Equal(Enumerable.Range(0, 7), Ids(cache));
                Assert.Equal("item 6", cache[6].Name);

                // Items 7 and 8 complete the third page, and index 3 is the first item of the
                // second page; index 9 equals Count, so it is out of range.
                cache.Add(NewItem(7));
                cache.Add(NewItem(8));
                Assert.Equal(Enumerable.Range(0, 9), Ids(cache));
                Assert.Equal(8, cache[8].Id);
                Assert.Equal(3, cache[3].Id);
                Assert.Throws<ArgumentOutOfRangeException>(() => cache[9]);
            }
        }

        [Fact]
        public void ClearEmptiesTheCacheAndAddsStartOver()
        {
            using (var cache = SequentialDataCache<Item>.Initialize(3, true))
            {
                for (int i = 0; i < 9; i++)
                    cache.Add(NewItem(i));
                cache.Clear();
                Assert.Equal(0, cache.Count);
                Assert.Empty(Ids(cache));

                // After Clear, the next Add lands at index 0 again.
                cache.Add(NewItem(42));
                Assert.Equal(new[] { 42 }, Ids(cache));
                Assert.Equal(42, cache[0].Id);
            }
        }

        [Fact]
        public void ReopenedFileKeepsItemsAndTakesMoreAdds()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Pages of two hold the five items as 2, 2 and 1, and Close keeps the file so the
                // constructor below can reopen it.
                var cache = SequentialDataCache<Item>.Initialize(path, 2);
                for (int i = 0; i < 5; i++)
                    cache.Add(NewItem(i));
                cache.Close();

                using (var reopened = new SequentialDataCache<Item>(path))
                {
                    Assert.Equal(5, reopened.Count);
                    Assert.Equal(Enumerable.Range(0, 5), Ids(reopened));
                    Assert.Equal(4, reopened[4].Id);
                    // Adding after a reopen continues at index 5, after the stored items.
                    reopened.Add(NewItem(5));
                    Assert.Equal(5, reopened[5].Id);
                    Assert.Equal(Enumerable.Range(0, 6), Ids(reopened));
                }

                // Initialize on an existing path starts an empty cache, discarding the six items
                // written before.
                cache = SequentialDataCache<Item>.Initialize(path, 3);
                Assert.Empty(Ids(cache));
                cache.Add(NewItem(0));
                Assert.Throws<ArgumentOutOfRangeException>(() => cache[1]);
                cache.Close();
                using (var reopened = new SequentialDataCache<Item>(path))
                {
                    // The reopened file holds one item, so this Add becomes index 1.
                    reopened.Add(NewItem(1));
                    Assert.Equal(0, reopened[0].Id);
                    Assert.Equal(1, reopened[1].Id);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ConstructorOnEmptyFileStartsEmptyCache()
        {
            string path = Path.GetTempFileName();
            // An empty file opens as an empty cache, and with true here, Dispose removes the file,
            // as the last assertion checks.
            using (var cache = new SequentialDataCache<Item>(path, true))
            {
                Assert.Equal(0, cache.Count);
                Assert.Empty(Ids(cache));
                cache.Add(NewItem(0));
                cache.Add(NewItem(1));
                Assert.Equal(new[] { 0, 1 }, Ids(cache));
                Assert.Equal(1, cache[1].Id);
            }
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ToSequentialDataCacheHoldsItemsAndDeletesFileOnDispose()
        {
            var items = Enumerable.Range(0, 5).Select(NewItem).ToList();
            string tempPath;
            // The overload that takes a page size writes to a temporary file, whose path is read
            // before Dispose deletes it.
            using (var cache = items.ToSequentialDataCache(2))
            {
                tempPath = cache.Path;
                Assert.Equal(5, cache.Count());
                Assert.Equal(Enumerable.Range(0, 5), Ids(cache));
            }
            Assert.False(File.Exists(tempPath));

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cache");
            // A path chosen by the caller is also deleted when the cache is disposed.
            using (var cache = items.ToSequentialDataCache(path))
            {
                Assert.Equal(path, cache.Path);
                Assert.Equal(2, cache[2].Id);
            }
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void InitializeRejectsBadArguments()
        {
            Assert.Throws<ArgumentNullException>(() => SequentialDataCache<Item>.Initialize(null));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cache");
            // Page sizes 0 and 101 are refused, and no file is left at the path.
            Assert.Throws<ArgumentOutOfRangeException>(() => SequentialDataCache<Item>.Initialize(path, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => SequentialDataCache<Item>.Initialize(path, 101));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void NetSerializerFramesEachItem()
        {
            using (var stream = new MemoryStream())
            {
                // Each Serialize call writes a separate frame, so two reads from the rewound
                // stream return the items in order, and the byte-array overload reads the first
                // item.
                NetSerializer<Item>.Serialize(stream, NewItem(1));
                NetSerializer<Item>.Serialize(stream, NewItem(2));
                byte[] bytes = stream.ToArray();
                stream.Seek(0, SeekOrigin.Begin);
                Assert.Equal(1, ((Item)NetSerializer<Item>.Deserialize(stream)).Id);
                Assert.Equal(2, ((Item)NetSerializer<Item>.Deserialize(stream)).Id);
                Assert.Equal("item 1", NetSerializer<Item>.Deserialize(bytes).Name);
            }
        }
    }
}
