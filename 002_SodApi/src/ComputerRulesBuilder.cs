/*
 * Collects filtering rules for computers through a fluent builder whose derived class supplies two
 * rule lists and an open-state check. Place rules are predicates over a ComputerInfo, added
 * through Where and the OnlyAt, OnlyAtAddressTypes, OnlyAtCompanies, OnlyInHomes and OnlyAtWork
 * helpers that wrap it. Account rules are predicates over a citizen and a computer, added through
 * ForAccounts, OnlyOwnerAccount and OnlyEmployeeAccount. Every rule reaches its list through
 * Where, ForAccounts or Account, which call CheckOpen before adding and return the builder as
 * TSelf so calls chain on the derived type.
 */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

/// <summary>
/// TSelf must be the deriving class itself for the casts below to hold; the internal constructor
/// keeps derivation inside this assembly.
/// </summary>
public abstract class ComputerRulesBuilder<TSelf> where TSelf : ComputerRulesBuilder<TSelf>
{
    internal abstract System.Collections.Generic.List<System.Func<ComputerInfo, bool>> PlaceRules { get; }

    internal abstract System.Collections.Generic.List<System.Func<CitizenRef, ComputerInfo, bool>> AccountRules { get; }

    internal abstract void CheckOpen();

    internal ComputerRulesBuilder()
    {
    }

    /// <summary>
    /// Shared path for the built-in account rules; unlike the public ForAccounts it has no null
    /// check, because its only callers pass lambdas.
    /// </summary>
    private TSelf Account(System.Func<CitizenRef, ComputerInfo, bool> rule)
    {
        CheckOpen();
        AccountRules.Add(rule);
        // The detour through object is needed because C# cannot convert this to a type parameter
        // directly.
        return (TSelf)(object)this;
    }

    public TSelf Where(System.Func<ComputerInfo, bool> filter)
    {
        if (filter == null) { throw new System.ArgumentNullException(nameof(filter)); }
        CheckOpen();
        PlaceRules.Add(filter);
        return (TSelf)(object)this;
    }

    public TSelf OnlyAt(params AddressRef[] addresses)
    {
        // A null array becomes an empty set, so the rule then rejects every computer; duplicate
        // addresses collapse.
        var set = new System.Collections.Generic.HashSet<AddressRef>(addresses ?? System.Array.Empty<AddressRef>());
        return Where(c => set.Contains(c.Address));
    }

    public TSelf OnlyAtAddressTypes(params string[] addressPresets)
    {
        // Preset names match case-insensitively, and any exception while reading the native
        // address counts as no match, as in the other helpers here.
        var set = new System.Collections.Generic.HashSet<string>(addressPresets ?? System.Array.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        return Where(c =>
        {
            try
            {
                var a = c.Address.Native;
                return a != null && a!.addressPreset != null && set.Contains(a!.addressPreset!.name);
            }
            catch
            {
                return false;
            }
        });
    }

    public TSelf OnlyAtCompanies(params string[] companyPresets)
    {
        var set = new System.Collections.Generic.HashSet<string>(companyPresets ?? System.Array.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        return Where(c =>
        {
            try
            {
                var co = c.Address.Native?.company;
                return co != null && co!.preset != null && set.Contains(co!.preset!.name);
            }
            catch
            {
                return false;
            }
        });
    }

    public TSelf OnlyInHomes()
    {
        return Where(c =>
        {
            try
            {
                var a = c.Address;
                // A computer counts as a home one when its address has a residence; OnlyAtWork
                // tests for a company instead, so an address with both passes both.
                return a!.Native?.residence != null;
            }
            catch
            {
                return false;
            }
        });
    }

    public TSelf OnlyAtWork()
    {
        return Where(c =>
        {
            try
            {
                var a = c.Address;
                return a!.Native?.company != null;
            }
            catch
            {
                return false;
            }
        });
    }

    public TSelf ForAccounts(System.Func<CitizenRef, bool> filter)
    {
        if (filter == null) { throw new System.ArgumentNullException(nameof(filter)); }
        CheckOpen();
        // The computer argument is discarded, so this rule depends on the citizen alone.
        AccountRules.Add((u, _) => filter(u));
        return (TSelf)(object)this;
    }

    public TSelf ForAccounts(params CitizenRef[] citizens)
    {
        var set = new System.Collections.Generic.HashSet<CitizenRef>(citizens ?? System.Array.Empty<CitizenRef>());
        return ForAccounts(u => set.Contains(u));
    }

    public TSelf OnlyOwnerAccount()
    {
        return Account((u, c) =>
        {
            try
            {
                var home = c.Address.Native;
                var human = u.Native;
                if (home == null || human == null) { return false; }
                // An owner listed on the address passes first; otherwise the citizen's own home is
                // compared with the address by Pointer rather than by object reference.
                if (home!.owners != null && home!.owners!.Contains(human)) { return true; }
                return human!.home != null && human!.home!.Pointer == home!.Pointer;
            }
            catch
            {
                return false;
            }
        });
    }

    public TSelf OnlyEmployeeAccount()
    {
        return Account((u, c) =>
        {
            try
            {
                var human = u.Native;
                var work = c.Address.Native;
                // Passes only when the whole chain of job, employer and employer address exists
                // and that address has the same Pointer as the computer's address.
                return human != null && work != null && human!.job != null && human!.job!.employer != null &&
                       human!.job!.employer!.address != null && human!.job!.employer!.address!.Pointer == work!.Pointer;
            }
            catch
            {
                return false;
            }
        });
    }
}
