/*
 * Collects one mod's murder styles and, on disposal, hands each one to the registry to retire.
 */
namespace SodApi;

using System;
using System.Collections.Generic;

internal sealed class ModMurderMOs : IDisposable
{
	private readonly List<ModMurderMO> _list = new List<ModMurderMO>();
	internal void Add(ModMurderMO m) { lock (_list) _list.Add(m); }

	public void Dispose()
	{
		ModMurderMO[] snapshot;
		// Retirement runs over a copy taken under the lock, so a concurrent Add cannot change what
		// is iterated.
		lock (_list) snapshot = _list.ToArray();
		foreach (var m in snapshot) MurderMORegistry.Retire(m);
	}
}
