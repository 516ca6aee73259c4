using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Evsarix.Chat;
using Evsarix.Voice;
using SIPSorcery.Net;
using SIPSorceryMedia.FFmpeg;
using Image = System.Windows.Controls.Image;

namespace LorveLor
{
    // The window's core: its state, constants, log, Win32 imports and start/close. The behaviour
    // lives in the other MainWindow*.cs partial files.
    public partial class MainWindow : Window
    {
        // ---- constants ----
        // Losses counted before the host is asked to lower the bitrate (OnRtpPacketLoss).
        private const int PacketLossFallbackThreshold = 5;
        // Keyframe (0x19) requests: a short cooldown normally, a longer one while video RTP is idle;
        // both stay under the watchdog's 2.5 s tick, which re-asks on every tick.
        private const long KeyframeRequestCooldownMs = 1000;
        private const long KeyframeRequestIdleRecoveryMs = 2000;
        // Theatre pacing (TheatreGateAsync): a playout clock that hasn't moved for this long is
        // treated as stuck; frames wait at most TheatreMaxWaitMs and are never held when further
        // ahead than TheatreMaxAheadMs.
        private const int TheatreClockStuckMs = 500;
        private const int TheatreMaxWaitMs = 250;
        private const int TheatreMaxAheadMs = 1000;

        private const string ThisPcLabel = "This PC";
        // Everything from this marker on in the title is the free-session countdown (UpdateCbiTitle).
        private const string FreeSessionTitleMarker = " — Free session";
        private const string UpgradeUrl = "https://evsarix.example/upgrade";
        private static readonly TimeSpan TypeAheadWindow = TimeSpan.FromSeconds(1);

        private const int SRCCOPY = 0x00CC0020;
        private const int DROPEFFECT_NONE = 0;
        private const int DROPEFFECT_COPY = 1;
        private static readonly Guid CLSID_DragDropHelper = new("4657278A-411B-11D2-839A-00C04FD918D0");

        // Read once per process: EVSARIX_SIM_LOSS or evsarix_sim_loss.txt; 0 turns it off.
        private static readonly double SimLossPercent = ReadSimLossPercent();

        private static readonly string PrefsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvsarixReceiver");
        private static string ViewPrefsPath => Path.Combine(PrefsDir, "view-prefs.json");
        private static string AudioPrefsPath => Path.Combine(PrefsDir, "audio-devices.json");

        // The LAN host: signalling websocket and REST browse on the same TLS port.
        private string SignalingUrl => $"wss://{_host}:{_port}/";
        private string BaseUrl => $"https://{_host}:{_port}/";

        // ---- brushes (the same dark palette as ChatWindow) ----
        private static readonly Brush EvsarixBg = Frozen(11, 18, 34);
        private static readonly Brush EvsarixPanel2 = Frozen(17, 26, 46);
        private static readonly Brush EvsarixBorder = Frozen(30, 41, 59);
        private static readonly Brush EvsarixText = Frozen(226, 232, 240);
        private static readonly Brush EvsarixMuted = Frozen(139, 155, 180);
        private static readonly Brush EvsarixAccent = Frozen(124, 91, 255);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            // Frozen so the statics can be shared with windows on other threads.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // ---- non-XAML video surfaces ----
        private Microsoft.Wpf.Interop.DirectX.D3D11Image? GpuD3D11Image;

        // The image the video is shown in right now: the GPU surface when it is up, else the CPU bitmap.
        private Image ActiveVideoImage =>
            GpuDisplayImage.Visibility == Visibility.Visible ? GpuDisplayImage : DisplayImage;

        // ---- state ----
        private (double X, double Y, double W, double H)? _mainCrop;
        private (int, int, int, int)? _desktopBounds;
        private Action? _fileClipAction;
        private AudioPlayer? _audioPlayer, _voicePlayer;
        private BrowseClient? _browse, _browseReconnectScheduledFor;
        private CallController? _call;
        private CancellationTokenSource _cts = new();
        private CancellationTokenSource? _autoReconnectCts, _browseReconnectCts, _fileClipCts;
        private ChatSession? _chat;
        private ChatWindow? _chatWindow;
        private ClientWebSocket? _ws;
        private readonly ConcurrentDictionary<string, (double Percent, long Total)> _fileClipProgress = new();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<(string Result, string Error, int Effect)>> _stageRequests = new();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _dragOutReplies = new();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _fileClipTransfers = new();
        private readonly ConcurrentDictionary<string, bool> _fileClipEndedEarly = new();
        private D3D11VideoPresenter? _presenter;
        private D3D11VideoWindow? _d3d11VideoWindow;
        private DataGrid? _checkGrid, _typeAheadGrid;
        private DateTime _callNoteUntil, _recordStartedAt, _sessionStartUtc, _typeAheadLastUtc;
        private DateTime? _cbiDeadlineUtc;
        private readonly Dictionary<DataGrid, (int, int)> _gridRange = new();
        private readonly Dictionary<string, List<string>> _remoteHistoryByPc = new();
        private readonly Dictionary<string, TransferItem> _transfers = new();
        private readonly Dictionary<string, VirtualOffer> _localOffersByStage = new(), _offersByStage = new();
        private readonly Dictionary<string, string> _pcNameByKey = new();
        private DispatcherTimer? _cbiTimer, _fileClipHideTimer, _localWatchDebounce, _recordTimer,
            _renderSizeBurstTimer, _renderSizeDebounceTimer, _voiceUiTimer;
        private DragOutState? _dragOut;
        private DrawWindow? _drawWindow;
        private FileSystemWatcher? _localWatcher;
        private FirebaseSignaling? _earlyFirebase, _firebase;
        private H264RtpDepacketizer? _h264Depacketizer;
        private readonly HashSet<string> _fileClipTransferIds = new();
        private readonly HashSet<ushort> _consumedHotkeyVks = new();
        private HevcRtpDepacketizer? _hevcDepacketizer;
        private HwAcceleratedH264Decoder? _hwDecoder;
        private IDropTargetHelper? _dropHelper;
        private JsonElement? _dragOutEarly;
        private List<MonitorEntry> _monitors = new();
        private readonly List<MonitorWindow> _monitorWindows = new();
        private readonly List<SharpTile> _sharpTiles = new();
        private readonly List<byte[]> _h264AccessUnitNals = new();
        private List<object>? _checkKeep;
        private LiveDrag? _liveDrag;
        private Mp4Recorder? _recorder;
        private readonly ObservableCollection<TransferItem> _downloadItems = new(), _uploadItems = new();
        private readonly ObservableCollection<string> _localHistory = new(), _remoteHistory = new();
        private QoiStreamHandler? _qoiHandler;
        private readonly Queue<string> _remoteRestoreQueue = new();
        private RTCDataChannel? _audioDc, _authDc, _chatDc, _clipboardDc, _inputDc, _qoiDc, _voiceDc;
        private RTCPeerConnection? _pc;
        private readonly Random _simLossRng = new();
        private ResizeMode _savedResizeMode;
        private FFmpegVideoEncoder? _decoder;
        private readonly Stack<string> _localBack = new(), _localFwd = new(), _remoteBack = new(), _remoteFwd = new();
        private Channel<(byte[] Bgra, int W, int H)>? _renderChannel;
        private Channel<(byte[] Nal, bool IsIdr, long TimestampMs)>? _decodeChannel;
        private Task<bool>? _earlySubscribeTask, _lanProbeTask;
        // Completed once decoder init has run (ConnectAsync); a fresh one is made per connect.
        private TaskCompletionSource _decoderReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private VirtualOffer? _fileClipActiveOffer, _remoteClip, _virtualOffer;
        private VoiceCapture? _mic;
        private Window? _incomingCallWindow;
        private WindowChrome? _windowChrome;
        private WindowState _savedWindowState;
        private WindowStyle _savedWindowStyle;
        private WriteableBitmap? _displayBitmap;
        private bool _awaitingFirstFrame, _browserStateLoaded, _cbiLocked, _cbiWarned1, _cbiWarned5,
            _combinedMode, _connectById, _customTitleBar, _dcTileAssembling, _dcVidAssembling,
            _dragOutPreparedThisPress, _dragOutTriedThisPress, _dragRefusalLogged, _drawExcluded,
            _dropHelperInside, _forceSoftwareRender, _gpuOverlayVisible, _h264AccessUnitHasVcl,
            _h264AccessUnitIsIdr, _hadFirstFrame, _hostFileClipboard, _hwDecodeProven, _idrSeen, _isConnected,
            _isFullscreen, _lanFastPath, _localDragOutRunning, _localPullHooked, _manualDisconnect,
            _openSplitWhenCombined, _remoteAddressPending, _remoteCursorBakeEnabled, _remoteLeftDown,
            _remoteRestoreDone, _remoteRestoring, _scaleToFit, _senderIntraRefreshActive, _sessionEndedByHost,
            _subscribeSent, _suppressClipboardUpdate, _suppressPathSel, _theatreMode,
            _useCustomH264Depacketizer, _useEncodedFrameCleanup, _useFirebase, _useHevc, _windowAutoSized,
            _wsSecretGatePending;
        private bool? _hwDecoderIsHevc;
        private byte[]? _compositeBuffer, _dcTileBuf, _dcVidBuf, _latestPpsNal, _latestSpsNal,
            _tileDecodeBgra, _tileQoiInflated;
        // 1.0 = unity gain until the saved audio prefs are read.
        private float _micVolume = 1f, _speakerVolume = 1f;
        // -1 until the host's monitor list says which monitor is shown.
        private int _currentMonitorIndex = -1;
        // The viewer reports its render size ([0x18] on "input") so the host can scale to it.
        private bool _renderSizeReportEnabled = true;
        private int _autoReconnectAttempts, _browseReconnectAttempts, _compH, _compW, _cursorRemoteSrcH,
            _cursorRemoteSrcW, _dcTileBufLen, _dcTileFlags, _dcTileH, _dcTileTotal, _dcTileW, _dcTileX,
            _dcTileY, _dcVidBufLen, _dcVidTotal, _decodeLoopStarted, _gpuLastH, _gpuLastW,
            _hwDecodeHardFailStreak, _hwFallbackStage, _intraRefreshLossCount, _lastCombinedH, _lastCombinedW,
            _lastReportedRenderH, _lastReportedRenderW, _layoutSourceH, _layoutSourceW, _liveDragRestarts,
            _packetLossCount, _reconnectInProgress, _renderLoopStarted, _renderSizeBurstReportsRemaining,
            _unreadChat;
        private long _dcVidCaptureTs, _decodeFailureCount, _decodeSuccessCount, _firstFrameReceivedMs,
            _frameCount, _intraRefreshWindowStartMs, _lastDragHoverMoveTick, _lastDragOverTick,
            _lastFrameReceivedMs, _lastIntraRefreshRequestMs, _lastKeyframeRequestMs, _lastPacketLossTimeMs,
            _lastPeerVoiceTicks, _lastReceiveLogMs, _lastRenderSizeReportMs, _lastRenderedMs,
            _lastRtpPacketReceivedMs, _lastStartupRecoveryMs, _lastTileReceivedMs, _renderedFrameCount,
            _sessionRxBytes, _simLossDrops, _theatreLastPlayout, _theatreLastPlayoutChangeMs,
            _videoFramesReceived;
        private readonly object _compLock = new(), _h264AccessUnitGate = new();
        // --host/--port override these; 3000 is the port App.ComputeTargetKey assumes too.
        private string _host = "localhost";
        private int _port = 3000;
        private string _lastClipboardText = "", _remotePath = "", _typeAheadPrefix = "";
        private string? _accessToken, _accountRefreshToken, _accountSecretKey, _callNote, _connId,
            _connPasscode, _dragOutToken, _firebaseDeviceId, _firebaseRefreshToken, _firebaseRoomCode,
            _firebaseUid, _hkLanNonce, _hkNonce, _hostName, _lastAnsweredOfferUfrag, _localPath,
            _localWatchedPath, _offeringKey, _pairCode, _pendingSecretSenderId, _presetToken, _senderId,
            _sessionRemoteIp, _speakerDeviceId, _targetPcName, _trayKey, _voicePlayerDeviceId;
        private uint _dcTileId, _dcVidFrameId;
        // ClientWebSocket allows one SendAsync at a time; answer, candidates and proofs race.
        private readonly SemaphoreSlim _wsSendLock = new(1, 1);
        // Polls the local clipboard while clipboard sync runs.
        private DispatcherTimer? _clipboardTimer;
        // LogProcessCpuIfDue: CPU time at the last line, for the % over the interval.
        private long _lastCpuLogMs;
        private TimeSpan _lastCpuTime;
        // The HCURSOR made from the host's last cursor shape, destroyed when replaced.
        private IntPtr _remoteCursor;

        public MainWindow()
        {
            InitializeComponent();
            // The custom chrome has to be set before the window's HWND exists: OnSourceInitialized
            // only hooks WM_GETMINMAXINFO when _customTitleBar is already set.
            ApplyCustomTitleBarIfEnabled();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            // A resized window re-fits the video host and tells the host the new render size.
            VideoHost.SizeChanged += (_, _) => RefitVideo();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ParseStartupArgs();
            _scaleToFit = LoadScaleToFit();
            ApplyScaleToFit();
            // ConnectAsync reports its own failures (status text and the Reconnect button).
            await ConnectAsync();
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            Log("Window closing.");
            // A close is a user disconnect: nothing may schedule a reconnect from here on.
            _manualDisconnect = true;
            _autoReconnectCts?.Cancel();
            try { Disconnect(true); } catch (Exception ex) { Log("Disconnect on close failed: " + ex.Message); }
            try { DisposeVoice(); } catch { }
            CloseChatWindow();
            CloseDrawWindow();
            // A later launch for the same target must not be sent to this closing window.
            App.ReleaseTargetClaim();
        }

        // The files tab opens the browser pane; the screen tab (ScreenTab) goes back to the video.
        private void FilesTab_Checked(object sender, RoutedEventArgs e) => OpenFileBrowser();

        // ---- log ----
        // The receiver's log, shared with App's crash handler.
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EvsarixServer", "juppreceiver.log");

        // One writer (and one lock) for the file, shared with the classes that log through FileLog.
        internal static void Log(string line) => FileLog.Info(line);

        // ---- Win32 ----
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
        [DllImport("gdi32.dll")]
        private static extern int BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, int rop);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr ho);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hWnd, ref POINT_DD lpPoint);
        [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr hWnd, ref POINT_DD lpPoint);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out RECT_DD lpRect);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT_DD lpRect);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT_DD lpPoint);
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("ole32.dll")]
        private static extern int DoDragDrop(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, IDropSource pDropSource, int dwOKEffects, out int pdwEffect);

        // The drag source for a local drag-out: drop on left-button release, cancel on Esc.
        private sealed class LocalDropSource : IDropSource
        {
            private const int S_OK = 0;
            private const int DRAGDROP_S_DROP = 0x00040100;
            private const int DRAGDROP_S_CANCEL = 0x00040101;
            private const int DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102;
            private const uint MK_LBUTTON = 0x0001;

            public int QueryContinueDrag(int fEscapePressed, uint grfKeyState)
            {
                if (fEscapePressed != 0) return DRAGDROP_S_CANCEL;
                return (grfKeyState & MK_LBUTTON) == 0 ? DRAGDROP_S_DROP : S_OK;
            }

            public int GiveFeedback(uint dwEffect) => DRAGDROP_S_USEDEFAULTCURSORS;
        }
    }
}
