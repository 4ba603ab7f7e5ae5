/*
 * Runs a dedicated STA thread that owns a borderless Win32 popup and a Direct3D 11 swap chain.
 * Each loop pumps window messages, re-resolves the target monitor when flagged or once a second,
 * and draws the latest scene while showing. Other threads only call Start and Stop, which share a
 * lock, and swap Scene and Target through volatile fields that the loop reads. A drawing failure
 * drops the graphics objects, which are rebuilt on the next frame. An exception escaping the loop
 * raises Failed, and the finally block tears everything down. All events are raised on the output
 * thread, so UI handlers must marshal.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Vortice.DXGI;
using TaldeTra.Render.Interop;

namespace TaldeTra.Render;

/// <summary>
/// The chosen monitor, blacked out and rendered full screen in fullscreen.
/// Runs on its own thread, untouched by the editor.
/// </summary>
public sealed class OutputWindow : IDisposable
{
    /// <summary>
    /// The class is registered in CreateWindow and unregistered in the finally block, so each new
    /// thread can register it again.
    /// </summary>
    private const string ClassName = "TaldeTraOutput";

    private readonly object _lifecycle = new();

    private Thread? _thread;
    private volatile bool _stopRequested;

    /// <summary>
    /// Written only by the output thread and read from any thread through State.
    /// </summary>
    private volatile OutputState _state = OutputState.Stopped;
    public OutputState State => _state;

    private volatile SceneSnapshot _scene = SceneSnapshot.Empty;
    public SceneSnapshot Scene { get => _scene; set => _scene = value; }

    private volatile MonitorTarget _monitorTarget = MonitorTarget.None;
    /// <summary>
    /// Marking placement dirty lets the next loop pass move the window at once instead of waiting
    /// up to one second for the periodic recheck.
    /// </summary>
    public MonitorTarget Target { get => _monitorTarget; set { _monitorTarget = value; _placementDirty = true; } }

    /// <summary>
    /// Read and reset through Interlocked because the counter is read from other threads and a
    /// 64-bit read is not atomic on 32-bit processes.
    /// </summary>
    private long _framesPresented;
    public long FramesPresented => Interlocked.Read(ref _framesPresented);

    public event Action<OutputState>? StateChanged;
    public event Action<string>? Failed;
    /// <summary>A problem requiring the user's attention (e.g. another program holding the display).</summary>
    public event Action<string, Exception?>? Problem;

    /// <summary>
    /// Kept in a field so the delegate stays alive while the native window holds its function
    /// pointer.
    /// </summary>
    private Native.WndProc? _wndProc;
    private nint _hwnd;
    private MonitorInfo? _placedOn;
    private GraphicsDevice? _graphics;
    private SceneRenderer? _renderer;
    private IDXGISwapChain1? _swapChain;
    private Vortice.Direct3D11.ID3D11RenderTargetView? _target;
    /// <summary>
    /// The size the swap chain buffers currently have, compared against the monitor size on every
    /// frame.
    /// </summary>
    private int _width, _height;

    private volatile bool _placementDirty = true;

    public void Start()
    {
        lock (_lifecycle)
        {
            // A repeated Start is ignored. A thread that ended on its own still counts here until
            // Stop clears the field.
            if (_thread is not null) return;
            _stopRequested = false;
            Interlocked.Exchange(ref _framesPresented, 0);
            _thread = new Thread(ThreadMain)
            {
                Name = "TaldeTra output",
                IsBackground = true
            };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_lifecycle)
        {
            // Clearing the field under the lock lets a later Start launch a fresh thread. The Join
            // runs outside the lock and waits for the finally block's teardown.
            thread = _thread;
            _thread = null;
            _stopRequested = true;
        }
        thread?.Join();
    }

    public void Dispose() => Stop();

    private void SetState(OutputState state)
    {
        // Events fire only on a real change, so the once-a-second placement check does not raise
        // StateChanged each time.
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    private void ThreadMain()
    {
        // Per-monitor awareness keeps monitor rectangles and window positions in unscaled physical
        // pixels on every display.
        Native.SetThreadDpiAwarenessContext(Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        try
        {
            CreateWindow();

            var placementTimer = Stopwatch.StartNew();
            // Forces placement on the first loop pass.
            _placementDirty = true;

            while (!_stopRequested)
            {
                // Drains every pending message without blocking, so rendering is never held up
                // waiting for input.
                while (Native.PeekMessageW(out var msg, nint.Zero, 0, 0, Native.PM_REMOVE))
                {
                    Native.TranslateMessage(ref msg);
                    Native.DispatchMessageW(ref msg);
                }

                // The periodic check catches monitors that appear or disappear without any flag
                // being set.
                if (_placementDirty || placementTimer.ElapsedMilliseconds > 1000)
                {
                    _placementDirty = false;
                    placementTimer.Restart();
                    UpdatePlacement();
                }

                // Present with sync interval 1 paces this loop to the display refresh. Otherwise a
                // 50 ms sleep keeps the idle loop cheap.
                if (_state == OutputState.Showing)
                    RenderFrame();
                else
                    Thread.Sleep(50);   // no GPU, and no CPU either
            }
        }
        catch (Exception ex)
        {
            Report("Outputtet stoppede", ex);
            // Handler exceptions are swallowed so the finally block still runs.
            try { Failed?.Invoke(ex.Message); } catch (Exception) { }
        }
        finally
        {
            // Graphics are released before the window is destroyed, because the swap chain is
            // bound to that window.
            try
            {
                ReleaseGraphics();
                if (_hwnd != nint.Zero)
                {
                    Native.DestroyWindow(_hwnd);
                    _hwnd = nint.Zero;
                }
                Native.UnregisterClassW(ClassName, Native.GetModuleHandleW(null));
                _placedOn = null;
                SetState(OutputState.Stopped);
            }
            catch (Exception ex)
            {
                Report("Outputtet kunne ikke rydde op efter sig", ex);
                // Set directly so a failing StateChanged handler cannot throw again here.
                _state = OutputState.Stopped;
            }
        }
    }

    private void CreateWindow()
    {
        var instance = Native.GetModuleHandleW(null);
        _wndProc = WindowProc;

        var wc = new Native.WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<Native.WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = instance,
            lpszClassName = ClassName,
        };

        if (Native.RegisterClassExW(ref wc) == 0)
            throw new InvalidOperationException($"Outputvinduet kunne ikke oprettes (RegisterClass, fejl {Marshal.GetLastWin32Error()}).");

        // A tool window stays off the taskbar. The 16×16 size at the origin is a placeholder, and
        // the window stays hidden until UpdatePlacement shows it on a monitor.
        _hwnd = Native.CreateWindowExW(
            Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE,
            ClassName, "TaldeTra Output", Native.WS_POPUP,
            0, 0, 16, 16,
            nint.Zero, nint.Zero, instance, nint.Zero);

        if (_hwnd == nint.Zero)
            throw new InvalidOperationException($"Outputvinduet kunne ikke oprettes (CreateWindow, fejl {Marshal.GetLastWin32Error()}).");
    }

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case Native.WM_CLOSE:
            // Swallowing every system command also blocks minimise, move and the Alt+F4 close.
            case 0x0112: // WM_SYSCOMMAND
                // This is the projector window alone. Refuse to die quietly.
                return nint.Zero;

            case Native.WM_MOUSEACTIVATE:
                return Native.MA_NOACTIVATE;     // must never take focus from the editor

            case Native.WM_SETCURSOR:
                Native.SetCursor(nint.Zero);     // the cursor has no place on a surface
                return 1;

            case Native.WM_ERASEBKGND:
                return 1;                        // we paint the whole client area ourselves

            // Only flags the change. The loop on this same thread repositions the window on its
            // next pass.
            case Native.WM_DISPLAYCHANGE:
                _placementDirty = true;
                return nint.Zero;
        }
        return Native.DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    private void UpdatePlacement()
    {
        var target = Monitors.Resolve(_monitorTarget);

        if (target is null)
        {
            // The window is hidden once on losing the monitor. WaitingForMonitor then keeps the
            // loop sleeping instead of rendering.
            if (_placedOn is not null)
            {
                Native.ShowWindow(_hwnd, Native.SW_HIDE);
                _placedOn = null;
            }
            SetState(OutputState.WaitingForMonitor);
            return;
        }

        // The window moves only when the resolved monitor differs, so the periodic recheck does
        // not call SetWindowPos every second.
        if (target != _placedOn)
        {
            // The window is topmost on a secondary monitor, but not on the primary one, where the
            // editor must be able to come to the front.
            var after = target.IsPrimary ? Native.HWND_NOTOPMOST : Native.HWND_TOPMOST;
            Native.SetWindowPos(_hwnd, after,
                target.X, target.Y, target.Width, target.Height,
                Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
            _placedOn = target;
        }

        SetState(OutputState.Showing);
    }

    private void RenderFrame()
    {
        if (_placedOn is not { } monitor) return;

        try
        {
            // The buffers follow the placed monitor's pixel size. For example, a change from
            // 1920×1080 to 2560×1440 takes the resize branch.
            EnsureGraphics(monitor.Width, monitor.Height);
            _renderer!.Render(_target!, _width, _height, _scene);

            var result = _swapChain!.Present(1, PresentFlags.None);
            if (result.Failure)
                throw new InvalidOperationException($"Present fejlede ({result.Code:X8}).");
            // A success code other than zero, such as an occluded window, means the frame was not
            // shown. It is not counted, and a sleep of about one 60 Hz frame follows.
            if (result.Code != 0)
            {
                Thread.Sleep(16);
            }
            else
            {
                Interlocked.Increment(ref _framesPresented);
            }
        }
        catch (Exception ex)
        {
            // Rebuild, do not die.
            Report("Outputtet kunne ikke tegne et billede og bygges op igen", ex);
            // Everything is dropped, including the device, so the next frame rebuilds from
            // scratch. The 500 ms pause limits retries to about two a second.
            ReleaseGraphics();
            _placementDirty = true;
            Thread.Sleep(500);
        }
    }

    private void EnsureGraphics(int width, int height)
    {
        if (_graphics is null)
        {
            _graphics = GraphicsDevice.Create(false);
            _renderer = new SceneRenderer(_graphics);
        }

        if (_swapChain is null)
        {
            // The factory is taken from the device's own adapter, as DXGI requires for a swap
            // chain tied to that device.
            using var dxgiDevice = _graphics.Device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            using var factory = adapter.GetParent<IDXGIFactory2>();

            var description = new SwapChainDescription1
            {
                Width = (uint)width,
                Height = (uint)height,
                Format = Format.B8G8R8A8_UNorm,
                BufferCount = 2,
                BufferUsage = Usage.RenderTargetOutput,
                SampleDescription = new SampleDescription(1, 0),
                SwapEffect = SwapEffect.FlipDiscard,
                Scaling = Scaling.Stretch,
                AlphaMode = AlphaMode.Ignore,
            };

            _swapChain = factory.CreateSwapChainForHwnd(_graphics.Device, _hwnd, description);
            // Keeps DXGI from acting on Alt+Enter or other window messages for this window.
            factory.MakeWindowAssociation(_hwnd, WindowAssociationFlags.IgnoreAll);
            _width = width;
            _height = height;
        }
        else if (width != _width || height != _height)
        {
            // ResizeBuffers fails while any back-buffer reference is alive, so the view is
            // disposed and the context unbound first.
            _target?.Dispose();
            _target = null;

            _graphics.Context.ClearState();
            // A count of zero and an Unknown format keep the existing buffer count and format.
            _swapChain.ResizeBuffers(0, (uint)width, (uint)height,
                Format.Unknown, SwapChainFlags.None).CheckError();

            _width = width;
            _height = height;
        }

        // Recreated after first creation, after a resize, or after a release.
        if (_target is null)
        {
            using var back = _swapChain.GetBuffer<Vortice.Direct3D11.ID3D11Texture2D>(0);
            _target = _graphics.Device.CreateRenderTargetView(back);
        }
    }

    private void ReleaseGraphics()
    {
        // Dependents are released before what they depend on: view, then swap chain, then
        // renderer, then device.
        Release(ref _target, "billedmålet");
        Release(ref _swapChain, "forbindelsen til skærmen");
        Release(ref _renderer, "rendereren");
        Release(ref _graphics, "grafikenheden");
    }

    private void Release<T>(ref T? item, string what) where T : class, IDisposable
    {
        // The field is cleared before Dispose, so a throwing Dispose still leaves it null and
        // ReleaseGraphics goes on with the rest.
        var local = item;
        item = null;
        if (local is null) return;
        try { local.Dispose(); }
        catch (Exception ex) { Report($"Outputtet kunne ikke frigive {what}", ex); }
    }

    private void Report(string what, Exception? e)
    {
        // Handler exceptions are swallowed so reporting never breaks rendering or cleanup.
        try { Problem?.Invoke(what, e); }
        catch (Exception) { }
    }
}
