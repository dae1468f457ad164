/*
 * Base for disposable types: Dispose runs the subclass's Cleanup at most once and swallows any
 * exception it throws.
 */
using System;

namespace Ixveren.Common
{
    public abstract class Disposable : IDisposable
    {
        private bool disposed = false;   // Ensure dispose is only called once.

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Failures during cleanup are ignored.
                    try
                    {
                        Cleanup();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Set even when Cleanup threw, so repeated Dispose calls do nothing.
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected abstract void Cleanup();
    }
}
