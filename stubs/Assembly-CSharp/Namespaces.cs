// A plain stand-in of the game, for building and testing the plug-in: two of the game's namespaces that
// the plug-in imports without using anything in them. Each holds one internal marker so that it exists.
namespace AI
{
    internal static class NamespaceMarker { }
}

namespace TABSCommands.CommandSystems
{
    internal static class NamespaceMarker { }
}
