namespace SodApi.Net.Abstractions
{
    /// <summary>
    /// Host-authoritative world changes that ride on top of base-game state.
    /// </summary>
    public interface ICoopWorld
    {
        // ---- Spawn / despawn ----

        bool ReplicateSpawn(object interactable);

        /// <summary>
        /// Takes the interactable's id rather than the object, unlike ReplicateSpawn.
        /// </summary>
        bool ReplicateDestroy(int interactableId);

        // ---- Side jobs ----

        /// <summary>Force-replicate a single job regardless of last-seen state.</summary>
        bool ResyncSideJob(int jobId);

        // ---- Temporal ----

        bool PushTime();

        // ---- Diagnostics ----

        int LocalIdOf(int hostId);

        /// <summary>
        /// Inverse direction of LocalIdOf.
        /// </summary>
        int HostIdOf(int localId);
    }
}
