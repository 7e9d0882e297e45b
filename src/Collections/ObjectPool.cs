/*
 * Keeps reusable instances in a lock-guarded queue: GetObject hands out a queued instance or
 * creates a new one through the generator, wrapped in an ObjectPoolItem whose Dispose or finalizer
 * gives it back through PutObject. Once the pool is disposed, queued instances are closed and
 * disposed, and instances given back later are disposed instead of being queued. An optional
 * maximum trims the queue when instances are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyriVik.Collections
{
    /// <summary>
    /// Buffer to be used from any thread to store and get buffer instances.
    /// 
    /// Note: It is up to the caller of the Get metod to put the buffer instances back in the buffer for usage from other threads.
    /// </summary>
    public sealed class ObjectPool<T> : Disposable
    {
        private readonly Func<T> _objectGenerator;
        private int? _maximumPoolSize;
        private readonly Queue<T> _objects = new Queue<T>();
        private bool _disposed;

        public ObjectPool(Func<T> objectGenerator, int initialPoolSize = 0, int? maximumPoolSize = null)
        {
            if (objectGenerator == null)
                throw new ArgumentNullException("objectGenerator");
            if ((maximumPoolSize != null) && (maximumPoolSize < initialPoolSize))
                throw new ArgumentOutOfRangeException("maximumPoolSize", maximumPoolSize, "Maximum Pool size cannot be less than initialPoolSize if specified");
            
            _objectGenerator = objectGenerator;
            _maximumPoolSize = maximumPoolSize;
            // Initial instances are created eagerly through PutObject, so a maximum below
            // initialPoolSize would trim them at once, which the check above rejects.
            for (int i = 0; i < initialPoolSize; i++)
                PutObject(_objectGenerator());
        }

        /// <summary>
        /// For reference types an empty queue leaves item null, so a new instance is generated
        /// outside the lock; initializeObject runs on every handed-out instance, whether reused or
        /// new.
        /// </summary>
        public ObjectPoolItem<T> GetObject(Action<T> initializeObject = null)
        {
            T item = default(T);
            lock (_objects)
            {
                if (_objects.Count > 0)
                    item = _objects.Dequeue();
            }

            if (Equals(item, null))
                item = _objectGenerator();

            if (initializeObject != null)
                initializeObject(item);

            return new ObjectPoolItem<T>(this, item);
        }

        public void PutObject(T item)
        {
            lock (_objects)
            {
                // An instance given back after the pool is disposed is disposed, not queued.
                if (_disposed)
                {
                    var itemDisposable = item as IDisposable;
                    if (itemDisposable != null)
                        itemDisposable.Dispose();
                    return;
                }
                _objects.Enqueue(item);
            }
            if (_maximumPoolSize != null)
            {
                // Extra instances are removed from the front of the queue, oldest first: with a
                // maximum of 2 and the queue [a, b], returning c leaves [b, c].
                if (_objects.Count > _maximumPoolSize)
                {
                    lock (this)
                    {
                        while (_objects.Count > _maximumPoolSize)
                        {
                            lock (_objects)
                            {
                                if (_objects.Count > 0)
                                    _objects.Dequeue();
                            }
                        }
                    }
                }
            }
        }

        protected override void OnDisposing()
        {
            // Setting _disposed under the queue lock before draining means a concurrent PutObject
            // either queues its item before the flag is set, so the loop below drains it, or
            // disposes the item itself.
            lock (_objects)
                _disposed = true;
            while (_objects.Count > 0)
            {
                T item;
                lock (_objects)
                {
                    if (_objects.Count == 0)
                        break;
                    item = _objects.Dequeue();
                }
                var itemStream = item as Stream;
                if (itemStream != null)
                    itemStream.Close();
                var itemDisposable = item as IDisposable;
                if (itemDisposable != null)
                    itemDisposable.Dispose();
            }
            base.OnDisposing();
        }

        public int PoolSize { get { return _objects.Count; } }

        public int? MaximumPoolSize
        {
            get { return _maximumPoolSize; }
            // A lowered maximum takes effect at the next PutObject, not immediately.
            set { _maximumPoolSize = value; }
        }
    }

    /// <summary>
    /// Wraps one pooled instance; calling Dispose more than once returns the instance only once,
    /// and the finalizer returns it if Dispose was never called.
    /// </summary>
    public sealed class ObjectPoolItem<T> : IDisposable
    {
        private bool _disposed;

        internal ObjectPoolItem(ObjectPool<T> pool, T instance)
        {
            Pool = pool;
            Instance = instance;
        }

        public ObjectPool<T> Pool { get; private set; }
        public T Instance { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ObjectPoolItem()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Pool.PutObject(Instance);
                _disposed = true;
            }
        }

        /// <summary>
        /// Lets a pool item be passed where a T is expected, as SequentialDataCache does when it
        /// gives a pooled item to methods that take a Stream.
        /// </summary>
        public static implicit operator T(ObjectPoolItem<T> poolItem)
        {
            return poolItem.Instance;
        }
    }
}
