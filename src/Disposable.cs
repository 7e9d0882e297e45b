/*
 * Base class that runs OnDisposing once when Dispose is called, or OnFinalizing once from the
 * finalizer if Dispose was not called; later calls do nothing, and Dispose also suppresses
 * finalization.
 */
using System;

namespace SyriVik
{
    public abstract class Disposable : IDisposable
    {
        private bool _disposed;

        protected virtual void OnDisposing() { }
        protected virtual void OnFinalizing() { }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                    OnDisposing();
                else
                    OnFinalizing();
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Disposable()
        {
            Dispose(false);
        }
    }

}
