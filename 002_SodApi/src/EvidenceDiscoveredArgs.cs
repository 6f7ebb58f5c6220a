/*
 * Event arguments for an evidence discovery: the Evidence object, its id and name, and its
 * interactable.
 */
namespace SodApi;

public sealed class EvidenceDiscoveredArgs : SodEventArgs
{
    internal EvidenceDiscoveredArgs() { }
    public Evidence Native { get; internal set; } = null!;
    public string EvidenceId { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public InteractableRef Item { get; internal set; }
}
