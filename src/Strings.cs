/*
 * Keys into the mod's string table for the move and drop menu labels, kept as constants so callers
 * never spell a key by hand.
 */
namespace AskaEasyKey;

internal static class Strings
{
    internal const string MenuMove = "menu.move";
    internal const string MenuMoveAll = "menu.moveAll";
    internal const string MenuMoveSome = "menu.moveSome";
    internal const string MenuDrop = "menu.drop";
    internal const string MenuDropAll = "menu.dropAll";
    internal const string MenuDropSome = "menu.dropSome";
}
