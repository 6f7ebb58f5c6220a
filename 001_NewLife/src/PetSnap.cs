/*
 * A record wrapping one string of pet data, compared by value.
 */
namespace NewLife;

public sealed record PetSnap(string Data);
