using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi
{
    public static partial class Sod
    {
        /// <summary>Purchases, sales, and the per-shop price/sell overrides.</summary>
        public static partial class Economy
        {
            internal static readonly SodEvent<ShopTradeArgs> PurchasedEvent = new("Economy.Purchased");
            internal static readonly SodEvent<ShopTradeArgs> SoldEvent = new("Economy.Sold");

            /// <summary>Set what a shop charges for an item.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool SetPrice(CompanyRef shop, string item, int price)
            {
                // A negative price is refused because -1 is the marker StopSelling stores for "not
                // sold", so a caller's price can never be mistaken for it. A price of 0 is
                // accepted, and an item with no preset is refused.
                if (!shop.IsValid || EconomyEngine.Preset(item) == null || price < 0) return false;
                // GetCallingAssembly files the override under the calling mod. NoInlining on the
                // method keeps that caller frame, so the change is recorded against the right mod.
                return EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e =>
                {
                    // Removing the old entry before adding the new one keeps at most one entry per
                    // shop and item in this mod's overrides. Items are matched case-insensitively,
                    // so "Coffee" and "coffee" replace each other.
                    e.S.RemoveAll(x => x.C == shop.Id && Same(x.I, item));
                    e.S.Add(new EconomyEngine.ShopDto { C = shop.Id, I = item, P = price });
                });
            }
            /// <summary>Stop a shop selling an item.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool StopSelling(CompanyRef shop, string item)
            {
                if (!shop.IsValid || EconomyEngine.Preset(item) == null) return false;
                return EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e =>
                {
                    e.S.RemoveAll(x => x.C == shop.Id && Same(x.I, item));
                    // The -1 entry replaces any price this mod set for the item, so stopping a
                    // sale and setting a price cannot both stand.
                    e.S.Add(new EconomyEngine.ShopDto { C = shop.Id, I = item, P = -1 });
                });
            }
            /// <summary>Drop every override your mod made on a shop.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool ResetShop(CompanyRef shop)
                => EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e => e.S.RemoveAll(x => x.C == shop.Id));

            /// <summary>Multiplier on every purchase price. Clamped to 0.05-20.</summary>
            public static float PriceMultiplier { [MethodImpl(MethodImplOptions.NoInlining)] get => EconomyEngine.Own(ModRegistry.ForAssembly(Assembly.GetCallingAssembly())).Pm; [MethodImpl(MethodImplOptions.NoInlining)] set { float v = Mathf.Clamp(value, 0.05f, 20f); EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e => e.Pm = v); } }
            /// <summary>Multiplier on every sale price. Clamped to 0-20.</summary>
            public static float SellMultiplier { [MethodImpl(MethodImplOptions.NoInlining)] get => EconomyEngine.Own(ModRegistry.ForAssembly(Assembly.GetCallingAssembly())).Sm; [MethodImpl(MethodImplOptions.NoInlining)] set { float v = Mathf.Clamp(value, 0f, 20f); EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e => e.Sm = v); } }
            /// <summary>Multiplier on every property's price. Clamped to 0.05-20.</summary>
            public static float PropertyPriceMultiplier { [MethodImpl(MethodImplOptions.NoInlining)] get => EconomyEngine.Own(ModRegistry.ForAssembly(Assembly.GetCallingAssembly())).Hm; [MethodImpl(MethodImplOptions.NoInlining)] set { float v = Mathf.Clamp(value, 0.05f, 20f); EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e => e.Hm = v); } }

            /// <summary>A recurring payment, owned by your mod. Blank keys, a zero amount and intervals under an hour are refused. <paramref name="key"/> dedups; same key + amount + interval keeps its schedule, anything else reschedules from now. The reason is cut to 120 characters.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool AddPayment(string key, int amount, GameSpan every, LocalizedText reason = null)
            {
                // A negative amount passes this check; only zero is refused. The interval is
                // compared in minutes, so 59 minutes fails and 60 passes.
                if (string.IsNullOrWhiteSpace(key) || amount == 0 || every.TotalMinutes < 60) return false;
                float now = EconomyEngine.Now();
                // A missing reason is stored as an empty string, so R is never null.
                string r = reason?.Resolve() ?? "";
                return EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e =>
                {
                    // Keys are matched exactly and case-sensitively, unlike shop items. For
                    // example, "Rent" and "rent" are two separate payments.
                    var ex = e.Pay.Find(p => p.K == key);
                    // Same key + same amount + same interval keeps its place in the schedule; anything else is a new instruction and starts now.
                    float t0 = ex != null && ex.A == amount && ex.E == every.TotalMinutes ? ex.T0 : now;
                    // The old entry is looked up before it is removed, so its T0 survives. For
                    // example, with "rent" at 500 every 1440 minutes, sending 500/1440 again keeps
                    // T0, while sending 600 restarts it at now.
                    e.Pay.RemoveAll(p => p.K == key);
                    // A 150-character reason is stored as its first 120 characters.
                    e.Pay.Add(new EconomyEngine.PayDto { K = key, A = amount, E = every.TotalMinutes, T0 = t0, R = r.Length > 120 ? r[..120] : r });
                });
            }
            /// <summary>Cancel a recurring payment by key.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool RemovePayment(string key) => EconomyEngine.Change(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), e => e.Pay.RemoveAll(p => p.K == key));
            /// <summary>The shop-price multiplier actually applied.</summary>
            public static float EffectivePriceMultiplier => EconomyEngine.Effective().Pm;
            /// <summary>Every recurring payment mods have registered.</summary>
            public static IReadOnlyList<RegularPayment> Payments => EconomyEngine.AllPayments();

            private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
