/*
 * Keeps a sequence of class instances in one file, so items are added by appending and read back
 * by index or in order without being held in memory. On opening, the constructor walks the chain
 * of pages once to build two in-memory lists, one of page offsets and one of item offsets. Add
 * goes through the shared Head structure, which appends the item, persists the Head and last page,
 * and extends those lists. Reads use pooled read-only streams, while writes use a single writer
 * stream under _writerLock. Close or Dispose releases the pool and the writer and can delete the
 * file.
 */
using SyriVik.Collections;
using SyriVik.Collections.DataCache;
using SyriVik.Interop;
using SyriVik.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

namespace SyriVik.Collections.DataCache
{
    public class SequentialDataCache<T> : ISequentialDataCache<T> where T : class
    {
        /// <summary>
        /// Walks the items page by page, deserializing all of a page's items when that page is
        /// reached, so at most one page of items is held at a time; the pooled reader it holds goes
        /// back to the pool on Dispose.
        /// </summary>
        private class Enumerator : IEnumerator<T>
        {
            private readonly SequentialDataCache<T> _coll;
            private readonly ObjectPoolItem<Stream> _reader;
            private int _currentIndex;
            private T[] _currentPageData;
            private SequentialDataCacheStructures.Page _page;

            public Enumerator(SequentialDataCache<T> coll)
            {
                _coll = coll;
                _reader = coll._readerPool.GetObject();
                Reset();
            }

            public T Current
            {
                get
                {
                    return _currentPageData[_currentIndex];
                }
            }

            public void Dispose()
            {
                _reader.Dispose();
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// For an empty cache the first page has DataCount 0, so the first call moves
            /// _currentIndex from -1 to 0, finds 0 &gt; -1, sees NextPageOffset -1 and returns
            /// false.
            /// </summary>
            public bool MoveNext()
            {
                // I have finished looping through the Current page
                // Read the next page and return the First (0) item in the page
                _currentIndex++;
                if (_currentIndex > (_page.DataCount - 1))
                {
                    if (_page.NextPageOffset != -1)
                    {
                        // Pages are read from the file through this enumerator's own stream, so it
                        // sees only items whose page record Add has already persisted.
                        _reader.Instance.Seek(_page.NextPageOffset, SeekOrigin.Begin);
                        _page = _reader.Instance.ReadStruct<SequentialDataCacheStructures.Page>();
                        _currentPageData = _page.ReadAllData<T>(_reader.Instance);
                        _currentIndex = 0;
                        if (_page.DataCount == 0) // Can't really happen, but still a precaution, doesn't cost much
                            return false;
                    }
                    else
                        return false;
                }
                return true;
            }

            public void Reset()
            {
                _page = _coll._head.OpenFirstPage(_reader.Instance);
                // _reader is passed here as the pool item and converts to its Stream through the
                // implicit operator on ObjectPoolItem.
                _currentPageData = _page.ReadAllData<T>(_reader);
                _currentIndex = -1;
            }
        }


        /// <summary>
        /// pageLookup holds the file offsets of pages, and dataLookup holds the file offset of
        /// every item in Add order, so dataLookup[i] locates item i; both are internal so that
        /// Head.Add and Page.AppendData can extend them.
        /// </summary>
        internal List<long> pageLookup = new List<long>();
        internal List<long> dataLookup = new List<long>();

        private readonly bool _deleteOnClose;
        private readonly string _path;
        /// <summary>
        /// In-memory copy of the on-disk Head, including the last page; Add and Clear change this
        /// struct field in place and then write it back.
        /// </summary>
        private SequentialDataCacheStructures.Head _head;
        private ObjectPool<Stream> _readerPool;
        private Stream _writerStream;
        /// <summary>
        /// Serializes Add, Clear and the indexer's reads of dataLookup, so the list is never read
        /// while an append grows it.
        /// </summary>
        private object _writerLock = new object();

        public SequentialDataCache(string path, bool deleteOnClose = false)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            _path = path;
            _deleteOnClose = deleteOnClose;
            // Readers share ReadWrite so they can open while the writer holds the file, the writer
            // shares Read so readers can open, and FileMode.Open requires the file to exist
            // already.
            _readerPool = new ObjectPool<Stream>(() => new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1));
            _writerStream = new FileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1);
            
            var fileInfo = new FileInfo(path);
            // A zero-length file gets a fresh Head written at offset 0 and an empty first page after
            // it, and both lookup lists stay empty.
            if (fileInfo.Length == 0) // The file is empty
            {
                _head = new SequentialDataCacheStructures.Head();
                _head.Initialize();
                _head.Persist(_writerStream);
                _head.LastPage.Persist(_writerStream);
                return;
            }

            // A failed load releases the readers and the writer, so the file is not left open.
            try
            {
                using (var reader = _readerPool.GetObject())
                {
                    // Load the Head
                    _head = SequentialDataCacheStructures.Head.LoadFrom(reader);
                    SequentialDataCacheStructures.Page page = _head.OpenFirstPage(reader);

                    // Load the Page Lookup Table and data lookup tables for the Head, Middle and Last
                    // pages
                    for (int i = 0; i <= _head.LastPage.PageIndex; i++)
                    {
                        pageLookup.Add(page.PageOffset);
                        for (int j = 0; j < page.DataCount; j++)
                            dataLookup.Add(page.DataOffsets[j]);
                        // Reading ahead only before the last page keeps ReadNextPage, which throws
                        // on the last page, from being called; a LastPage.PageIndex of 2 gives
                        // three pages and two reads ahead.
                        if (i < _head.LastPage.PageIndex)
                            page = page.ReadNextPage(reader);
                    }
                }
            }
            catch
            {
                _readerPool.Dispose();
                _writerStream.Close();
                throw;
            }
        }

        /// <summary>
        /// Initializes the Cache and writes the Head 
        /// </summary>
        /// <param name="pageSizeLimit"></param>
        public static SequentialDataCache<T> Initialize(int pageSizeLimit = SequentialDataCacheStructures.StructConstants.DataOffsetsCapacity, bool deleteOnClose = false)
        {
            // GetTempFileName creates an empty file, and the overload below writes a Head into it
            // before the constructor runs, so the constructor takes the load path.
            return Initialize(System.IO.Path.GetTempFileName(), pageSizeLimit, deleteOnClose);
        }

        /// <summary>
        /// Initializes the Cache and writes the Head and an empty first page
        /// </summary>
        /// <param name="path"></param>
        /// <param name="pageSizeLimit"></param>
        public static SequentialDataCache<T> Initialize(string path, int pageSizeLimit = SequentialDataCacheStructures.StructConstants.DataOffsetsCapacity, bool deleteOnClose = false)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            // pageSizeLimit is how many of a page's fixed DataOffsets slots are used.
            if (pageSizeLimit < 1 || pageSizeLimit > SequentialDataCacheStructures.StructConstants.DataOffsetsCapacity)
                throw new ArgumentOutOfRangeException("pageSizeLimit", pageSizeLimit, "pageSizeLimit must be between 1 and " + SequentialDataCacheStructures.StructConstants.DataOffsetsCapacity);
            // OpenOrCreate does not truncate. The Head and an empty first page are rewritten, but
            // bytes past them stay in the file.
            using (FileStream fileStream = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                var head = new SequentialDataCacheStructures.Head();
                head.PageSizeLimit = pageSizeLimit;
                // Clear writes the Head with this PageSizeLimit at offset 0 and an empty first
                // page after it, and the constructor later reads PageSizeLimit back from that
                // Head.
                head.Clear(fileStream);
                fileStream.Flush();
                fileStream.Close();
            }
            return new SequentialDataCache<T>(path, deleteOnClose);
        }

        public T this[int index]
        {
            get
            {
                using (var reader = _readerPool.GetObject())
                {
                    // index follows Add order across all pages. An out-of-range index throws
                    // ArgumentOutOfRangeException from the List, which Add grows under _writerLock.
                    long offset;
                    lock (_writerLock)
                        offset = dataLookup[index];
                    return SequentialDataCacheStructures.Page.ReadSingleDataAt<T>(reader, offset);
                }
            }
        }


        bool disposed;
        bool closed;
        #region IDisposable Resource-Centric Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public int Count
        {
            get { return _head.Count; }
        }

        #endregion
        #region IEnumerable Resource-Centric Members

        public string Path
        {
            get { return _path; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Each enumerator takes its own reader from the pool, so several can run at once; each
            // should be disposed to return its reader.
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }



        #endregion

        #region ICollection<T> Members

        public void Add(T item)
        {
            lock (_writerLock)
            {
                _head.Add(_writerStream, item, this);
            }
        }

        #endregion

        public void Clear()
        {
            lock (_writerLock)
            {
                // Only the Head and an empty first page are rewritten; item bytes already in the
                // file stay there until later Adds overwrite them.
                _head.Clear(_writerStream);
                pageLookup.Clear();
                dataLookup.Clear();
            }
        }

        public void Close()
        {
            // Second and later calls return at once; the closed flag is set only after the streams
            // are released and, if requested, the file is deleted.
            if (closed)
                return;
            // Disposing the pool closes the streams still queued in it; a reader that an
            // enumerator gives back later is disposed by PutObject instead of being queued.
            _readerPool.Dispose();
            _readerPool = null;

            _writerStream.Flush();
            _writerStream.Close();
            _writerStream.Dispose();
            _writerStream = null;

            if (_deleteOnClose)
                Delete();
            pageLookup.Clear();
            dataLookup.Clear();
            closed = true;
        }

        public void Delete()
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }

        void Dispose(bool disposing)
        {
            // The finalizer passes false, so it only marks the object disposed and does not close
            // the streams.
            if (disposed)
                return;
            if (disposing)
            {
                Close();
            }
            disposed = true;
        }

        ~SequentialDataCache()
        {
            Dispose(false);
        }
    }
}
