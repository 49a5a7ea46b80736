using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour;

/// <summary>
/// Color Rotation on Idle: once the user has left the mouse and keyboard alone for
/// IdleColorRotateMinutes, the panel colour cycle runs; on their return it stops and the
/// panel-rotation setting goes back to what it was. The setting is only changed in memory.
/// </summary>
internal static class IdleColorRotation
{
    private static bool _active, _saved;

    /// <summary>Called on every colour tick. True when the idle rotation has just ended, so the
    /// panels repaint with their own colours.</summary>
    public static bool Update(AppSettings s)
    {
        bool idle = s.IdleColorRotate && X11Behaviour.IdleMilliseconds() >= s.IdleColorRotateMinutes * 60_000;
        if (idle == _active) return false;
        _active = idle;
        if (idle)
        {
            _saved = s.PanelRgbRotate;
            s.PanelRgbRotate = true;
            return false;
        }
        s.PanelRgbRotate = _saved;
        return true;
    }
}
