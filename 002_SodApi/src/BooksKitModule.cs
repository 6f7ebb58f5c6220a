/*
 * Registers the book engine as a kit module initialized at order 75.
 */
namespace SodApi;

internal sealed class BooksKitModule : IKitModule
{
    public int Order => 75;
    public void Init() => BookEngine.Init();
}
