/*
 * Defines a disposable, enumerable item store that grows by appending, reads by position and
 * exposes a path.
 */
using System;
using System.Collections.Generic;

namespace SyriVik.Collections.DataCache
{
    public interface ISequentialDataCache<T> : IEnumerable<T>, IDisposable
    {
        int Count { get; }
        T this[int index] { get; }
        string Path { get; }
        void Add(T item);
        void Clear();
        void Close();
        void Delete();
    }
}
