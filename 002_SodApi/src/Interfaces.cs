/*
 * Declares the internal contracts for ordered kit modules, mod ownership and save participants,
 * plus the public shape of event arguments. ISlotParticipant extends ISaveParticipant with a
 * scope, remote apply and unload.
 */
namespace SodApi;

internal interface IKitModule
{
    int Order { get; }
    void Init();
}

internal interface IModOwned
{
    void OwnedBy(ModContext mod);
}

internal interface ISaveParticipant
{
    string Key { get; }
    ModContext Owner { get; }
    bool WorldScoped { get; }
    string Capture();
    void Restore(string json);
    void Reset();
}

internal interface ISlotParticipant : ISaveParticipant
{
    SaveScope Scope { get; }
    void ApplyRemote(string json, bool snapshot);
    void Unload();
}

public interface ISodEventArgs
{
    Origin Origin { get; }
    PlayerRef By { get; }
    bool IsAuthoritative { get; }
}
