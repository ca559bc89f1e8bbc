/*
 * Enumerates socket kinds, with None as the zero default value.
 */
namespace forever.Movement;

public enum HostedSocketKind
{
    None,
    TopCenter,
    TopEdge,
    PanelTopEdge,
    PanelTopStack,
    FoundationSide,
    PlateSide,
    StairsEdge,
    EntryEdge,
}
