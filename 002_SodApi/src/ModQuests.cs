using System.Collections.Generic;

namespace SodApi;

/// <summary>
/// A mod's quests: just yours, which is what "Remove()" should mean - your quest, not somebody else's
/// with a clashing id.
/// </summary>
public sealed class ModQuests : System.IDisposable {
    /// <summary>
    /// Every lookup and removal goes through this mod's id, so a quest with the same short id in
    /// another mod is never touched.
    /// </summary>
    private readonly ModContext _mod;
    internal ModQuests(ModContext mod) { _mod = mod; }

    /// <summary>Everything this mod declared.</summary>
    public IReadOnlyList<ModQuest> All => QuestRegistry.OfMod(_mod.Id);

    /// <summary>One of this mod's quests by id, without the `modid/` prefix. Null when there is no such quest.</summary>
    public ModQuest Get(string id) => string.IsNullOrWhiteSpace(id) ? null : QuestRegistry.Find(_mod.Id + "/" + id.Trim());

    /// <summary>Runs of this mod's quests that have not ended.</summary>
    public IReadOnlyList<QuestRun> Active => QuestEngine.Runs(r => r.ModId == _mod.Id && !r.IsEnded);

    /// <summary>
    /// Remove every quest this mod declared, so the mod can be switched off without its quests carrying on.
    /// </summary>
    public void Dispose() { foreach (var q in QuestRegistry.OfMod(_mod.Id)) q.Remove(); }
}
