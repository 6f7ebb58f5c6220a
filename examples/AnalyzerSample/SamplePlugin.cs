using System;
using System.Threading.Tasks;
using BepInEx;
using SodApi;

namespace AnalyzerSample
{
    // How the SOD API analyzers show up in a mod: each line marked SOD000N trips that rule once.
    [BepInPlugin("example.analyzersample", "Analyzer Sample", "1.0.0")] // SOD0001: no [BepInDependency("sodapi.core")]
    public sealed class SamplePlugin : SodPlugin
    {
        protected override void OnLoad()
        {
            Task.Run(() => CityData.Instance.cityName);                                // SOD0003: game object on a worker thread
            Mod.Save.Slot("visitors", Array.Empty<Human>());                           // SOD0004: game objects in a save slot
            Mod.Ticks.Update("poll", () => { Sod.Save.BeforeSave.Subscribe(e => { }); }); // SOD0005: a new subscription every frame
            Mod.Patch.After(typeof(SamplePlugin), nameof(SaveLater), hook => { });     // SOD0006: patching an async stub
        }

        private static bool IsCitizen(Actor actor) => actor is Human;                    // SOD0002: C# type test on an IL2CPP object

        private static Random NewRandom() => new Random(DateTime.Now.Millisecond);       // SOD0007: clock seed

        private static async Task SaveLater() => await Task.Yield();
    }
}
