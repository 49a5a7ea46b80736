namespace ZaldeDor.Surface;

/// <summary>
/// Where a panel sits relative to the floater. The order matters: values up to Bottom are the
/// horizontal edges, the primaries' anchors among them (ApplyPanelStyle compares with &lt;=).
/// </summary>
public enum AnchorEdge
{
    Top,
    UserBelowLeft, OappsRight, FilesBelowRight,
    OappsLeft, UserAboveRight, FilesAboveLeft,
    Bottom,
    NotepadAboveLeft,
    Custom,
}

/// <summary>The resize handle being dragged on a panel; None is a move.</summary>
public enum Grip { None, N, S, E, W, NE, NW, SE, SW }
