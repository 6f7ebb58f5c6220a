/*
 * Kit module that reports order 70 and whose Init starts the map engine.
 */
namespace SodApi {
    internal sealed class MapKitModule : IKitModule {
        public int Order => 70;

        public void Init() {
            MapEngine.Init();
        }
    }
}
