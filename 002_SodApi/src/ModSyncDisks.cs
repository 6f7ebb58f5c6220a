using System;
using System.Collections.Generic;

namespace SodApi
{

    /// <summary>Disposal hook for <see cref="SyncDisk"/>s registered by a mod (see <see cref="SyncDiskRegistry"/>).</summary>
    internal sealed class ModSyncDisks : IDisposable
    {
        private readonly ModContext _mod;
        private readonly List<SyncDisk> _disks = new List<SyncDisk>();
        internal ModSyncDisks(ModContext mod) { _mod = mod; }

        internal void Add(SyncDisk d) { lock (_disks) _disks.Add(d); }

        public void Dispose()
        {
            SyncDisk[] all;
            // The list is copied under the lock, so the tracker calls below run without holding it
            // while Add may still be called from another thread.
            lock (_disks) all = _disks.ToArray();
            // The disks stay in the game's tables; they are only marked as disposed.
            foreach (SyncDisk d in all)
            {
                SyncDiskTracker.OnDiskDisposed(d);
                d.Disposed = true;
            }
        }
    }

}
