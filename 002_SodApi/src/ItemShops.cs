/*
 * Collects shop and vending-source names as string constants so callers need not type the
 * literals. Most values repeat their field name. Because these are const, their values are copied
 * into each calling assembly when it is compiled, so changing one takes effect only after those
 * callers are rebuilt.
 */
namespace SodApi;

public static class ItemShops
{
    public const string Supermarket = "Supermarket";
    public const string SupermarketShelf = "SupermarketShelf";
    public const string SupermarketFridge = "SupermarketFridge";
    public const string SupermarketFreezer = "SupermarketFreezer";
    public const string SupermarketFruit = "SupermarketFruit";
    public const string SupermarketDrinksCooler = "SupermarketDrinksCooler";
    public const string SupermarketMagazines = "SupermarketMagazines";
    public const string AmericanDiner = "AmericanDiner";
    public const string AmericanBar = "AmericanBar";
    public const string Chinese = "Chinese";
    public const string Chemist = "Chemist";
    public const string Hardware = "Hardware";
    public const string Newsstand = "Newsstand";
    public const string NewspaperBox = "NewspaperBox";
    public const string StreetVendorSnacks = "StreetVendorSnacks";
    public const string PawnShop = "PawnShop";
    /// <summary>
    /// The value spells Blackmarket with a lower-case m, unlike the field name, so use the constant
    /// rather than retyping the name.
    /// </summary>
    public const string BlackMarketTrader = "BlackmarketTrader";
    public const string WeaponsDealer = "WeaponsDealer";
    public const string CoffeeMachine = "CoffeeMachine";
    public const string KolaMachine = "KolaMachine";
    public const string CigaretteMachine = "CigaretteMachine";
    public const string ElGenMachine = "ElGenMachine";
    public const string PoliceAutomat = "PoliceAutomat";
}
