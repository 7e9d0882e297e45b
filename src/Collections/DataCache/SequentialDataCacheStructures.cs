/*
 * Defines the file layout: a fixed-size Head at offset 0 holds the item count, the page size limit
 * and a copy of the last page, followed by pages, each a fixed-size Page record followed by its
 * items as length-prefixed protobuf data. Pages link to each other through file offsets, with -1
 * meaning no link, and each page's DataOffsets records where each of its items starts. New items
 * are always appended after the last page's data, and when that page is full the next page record
 * is placed where the data ends. Both records are written and read as raw marshaled structs.
 */
using System;
using System.Runtime.InteropServices;
using SyriVik.Serialization;
using SyriVik.Interop;
using SyriVik.Collections.DataCache;
using System.Security.Cryptography;
using System.IO;

namespace SyriVik.Collections.DataCache
{
    internal static class SequentialDataCacheStructures
    {
        /// <summary>
        /// Initialize, Clear and Add change this struct in place, so they take effect only when
        /// called on the stored field, as SequentialDataCache does with _head.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Head
        {
            public Page LastPage;
            public int PageSizeLimit;
            public int Count;

            public void Persist(Stream stream)
            {
                stream.Seek(0, SeekOrigin.Begin);
                stream.WriteStruct(this);
            }

            public static Head LoadFrom(Stream stream)
            {
                stream.Seek(0, SeekOrigin.Begin);
                return stream.ReadStruct<Head>();
            }

            /// <summary>
            /// Resets to one empty page placed right after the Head, with the first item right
            /// after that page. With HeadSize h and PageSize p, item 0 starts at h + p.
            /// </summary>
            public void Initialize()
            {
                Count = 0;
                LastPage = new Page
                {
                    PageIndex = 0,
                    PreviousPageOffset = -1,
                    NextPageOffset = -1,
                    PageOffset = StructConstants.HeadSize,
                    NextFreeDataOffset = StructConstants.HeadSize + StructConstants.PageSize,
                    DataOffsets = new long[StructConstants.DataOffsetsCapacity]
                };
            }

            public void Add<T>(Stream stream, T item, SequentialDataCache<T> cache) where T : class
            {
                bool rolled = false;
                // If the page is full
                if (LastPage.DataCount >= PageSizeLimit)
                {
                    var newPage = LastPage.RollToNextPage();
                    // The new page is written before the old page whose NextPageOffset now points
                    // to it, so the link is written only after its target.
                    newPage.Persist(stream);
                    LastPage.Persist(stream);
                    LastPage = newPage;
                    rolled = true;
                }
                LastPage.AppendData<T>(stream, item, cache);

                Count++;
                // The Head is persisted with the updated Count and its copy of the last page, and
                // then the last page is written at its own offset, so both copies match.
                Persist(stream);
                LastPage.Persist(stream);
                if (rolled) 
                    cache.pageLookup.Add(LastPage.PageOffset);
            }

            public void Clear(Stream stream)
            {
                Initialize();
                Persist(stream);
                LastPage.Persist(stream);
            }

            public Page OpenFirstPage(Stream stream)
            {
                // The first page sits right after the Head, so it is found without following any
                // link.
                stream.Seek(StructConstants.HeadSize, SeekOrigin.Begin);
                return stream.ReadStruct<Page>();
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Page
        {
            public long PageIndex;
            public long PreviousPageOffset;
            public long NextPageOffset;
            public long PageOffset;
            public long NextFreeDataOffset;
            public int DataCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = StructConstants.DataOffsetsCapacity)]
            public long[] DataOffsets;

            public T[] ReadAllData<T>(Stream stream)
            {
                // DataOffsets entries of 0 are skipped and leave a default element; item offsets
                // start after the Head and the first page, so stored offsets are positive.
                T[] data = new T[DataCount];
                for (int i = 0; i < DataCount; i++)
                {
                    long offset = DataOffsets[i];
                    if (offset > 0)
                    {
                        stream.Seek(offset, SeekOrigin.Begin);
                        data[i] = (T)NetSerializer<T>.Deserialize(stream);
                    }
                }
                return data;
            }

            public void AppendData<T>(Stream stream, T item, SequentialDataCache<T> cache) where T : class
            {
                // A NextFreeDataOffset of -1 marks a page that RollToNextPage has already rolled.
                if (NextFreeDataOffset == -1)
                    throw new InvalidOperationException("Cannot Append any more data because this page has been already rolled");
                long dataOffset = NextFreeDataOffset;
                stream.Seek(dataOffset, SeekOrigin.Begin);
                // DataCount indexes the fixed 100-slot array, so PageSizeLimit, which is capped at
                // DataOffsetsCapacity, keeps the slot in range.
                DataOffsets[DataCount] = dataOffset;
                NetSerializer<T>.Serialize(stream, item);
                cache.dataLookup.Add(dataOffset);
                DataCount++;
                // The serializer leaves the stream at the end of the written item, and that
                // position becomes where the next item starts.
                NextFreeDataOffset = stream.Position;
            }

            public void Persist(Stream stream)
            {
                stream.Seek(PageOffset, SeekOrigin.Begin);
                stream.WriteStruct(this);
            }

            public bool IsFirstPage()
            {
                return PreviousPageOffset == -1;
            }

            public bool IsLastPage()
            {
                return NextPageOffset == -1;
            }

            public Page RollToNextPage()
            {
                if (NextFreeDataOffset == -1)
                    throw new InvalidOperationException("Cannot roll to next page because this page has been already rolled");
                // The next page goes where this page's data ends: a page at offset P whose data
                // ends at E links to a new page at E, whose first item starts at E + PageSize.
                NextPageOffset = NextFreeDataOffset;
                NextFreeDataOffset = -1;
                return new Page
                {
                    PageIndex = PageIndex + 1,
                    PreviousPageOffset = PageOffset,
                    NextFreeDataOffset = NextPageOffset + StructConstants.PageSize,
                    NextPageOffset = -1,
                    PageOffset = NextPageOffset,
                    DataOffsets = new long[StructConstants.DataOffsetsCapacity]
                };
            }

            public Page ReadNextPage(Stream reader)
            {
                if (NextPageOffset == -1)
                    throw new IndexOutOfRangeException("This page is the Last page in the collection");
                reader.Seek(NextPageOffset, SeekOrigin.Begin);
                return reader.ReadStruct<Page>();
            }

            /// <summary>
            /// Locates an item by its position within this page; the static overload below takes an
            /// absolute file offset, as stored in dataLookup.
            /// </summary>
            public T ReadSingleDataAt<T>(Stream reader, int pageDataIndex)
            {
                reader.Seek(DataOffsets[pageDataIndex], SeekOrigin.Begin);
                return (T)NetSerializer<T>.Deserialize(reader);
            }

            public static T ReadSingleDataAt<T>(Stream reader, long dataOffset)
            {
                reader.Seek(dataOffset, SeekOrigin.Begin);
                return (T)NetSerializer<T>.Deserialize(reader);
            }
        }

        internal static class StructConstants
        {
            /// <summary>
            /// With Pack = 1 a Page marshals as five longs, one int and 100 longs, 844 bytes, and
            /// the Head as that Page plus two ints, 852 bytes, so item 0 of an empty cache starts
            /// at 1696.
            /// </summary>
            public static readonly int HeadSize = Marshal.SizeOf(typeof(Head));
            public static readonly int PageSize = Marshal.SizeOf(typeof(Page));

            /// <summary>
            /// Fixed length of every page's DataOffsets, so the largest pageSizeLimit.
            /// </summary>
            public const int DataOffsetsCapacity = 100;
        }
    }
}
