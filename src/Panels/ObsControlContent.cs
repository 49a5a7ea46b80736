/*
 * Declares the state of an Avalonia user control that implements IPanelContent and
 * IPanelContextMenu: fixed references to its status, preview, output-button and list widgets,
 * three dispatcher timers, mutable flags, counters and times, and two plain EventHandler events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Settings;
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldeDor.Panels;

public sealed partial class ObsControlContent : UserControl, IPanelContent, IPanelContextMenu
{
    /// <summary>
    /// These widget fields are readonly, so each can be set only in a constructor or initializer,
    /// and afterward only a widget's contents can change, never which widget the field holds.
    /// </summary>
    private readonly Ellipse _statusDot;
    private readonly TextBlock _statusText;
    private readonly Button _connectBtn;
    private readonly TextBlock _activityText;
    private readonly Border _previewBox;
    private readonly Image _previewImage;
    /// <summary>
    /// DispatcherTimer raises Tick on the Avalonia UI thread, so tick handlers can touch widgets
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    private bool _previewBusy;
    private readonly Control _lastRecStrip;
    private readonly TextBlock _lastRecName;
    private readonly Button _markerBtn;
    private int _markerCount;
    private readonly Button _ytLiveBtn;
    private readonly Button _autoStopBtn;
    private int _autoStopMinutes;
    /// <summary>
    /// Nullable, so besides a concrete DateTime it can hold no time at all; it starts as null.
    /// </summary>
    private DateTime? _autoStopAt;
    private readonly TextBlock _statsText;
    private readonly StackPanel _audioPanel;
    private readonly StackPanel _mediaPanel;
    private readonly StackPanel _scenesPanel;
    private readonly StackPanel _sourcesPanel;
    private readonly StackPanel _textPanel;
    private readonly StackPanel _hotkeyPanel;
    private readonly ComboBox _profileCombo;
    private readonly ComboBox _collectionCombo;
    private bool _suppressAudioUi;
    private bool _suppressProfileUi;
    private bool _suppressCollectionUi;

    // Output control buttons
    private readonly Button _recordBtn;
    private readonly Button _pauseBtn;
    private readonly Button _streamBtn;
    private readonly Button _replayBtn;
    private readonly Button _saveReplayBtn;
    private readonly Button _vcamBtn;
    private readonly Button _studioModeBtn;
    private readonly Button _transitionBtn;
    private readonly Button _screenshotBtn;

    private readonly DispatcherTimer _pollTimer;
    private readonly DispatcherTimer _reconnectTimer;
    private bool _connecting;
    private bool _recording;
    private bool _recordPaused;
    private bool _streaming;
    private bool _replayActive;
    private bool _vcamActive;
    private bool _studioModeEnabled;
    private bool _closed;
    /// <summary>
    /// Starts as null until assigned.
    /// </summary>
    private string _cachedRecordDir;
    private long _replayBufferMs;
    private bool _isTransitioning;
    private long _transitionDurationMs;
    private readonly DispatcherTimer _transitionTimer;

    /// <summary>
    /// Raising either event with no subscribers needs a null check or the ?. operator.
    /// </summary>
    public event EventHandler CloseRequested;
    public event EventHandler ActionPerformed;
}
