/*
 * Runs the main editor window. It holds one open ProjectDocument, copies its state into the side
 * panels, draws a preview bitmap of the current scene, and feeds scene snapshots to a separate
 * output window on a chosen monitor. Edits go through _document's methods. Its Changed event leads
 * to OnDocumentChanged, which syncs playback, pushes the scene to the output and queues a single
 * RefreshUi. While RefreshUi and related methods fill the controls, _updating is set so the
 * control handlers ignore those programmatic changes. A 33 ms timer drives playback, automatic
 * scene changes and preview redraws, while other timers write backup copies and log status lines.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TaldeTra.Core.Editing;
using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;
using TaldeTra.Core.Persistence;
using TaldeTra.Core.Playback;
using TaldeTra.Media;
using TaldeTra.Render;

namespace TaldeTra.App;

public partial class MainWindow : Window
{
    private const string ImageFilter = "Billeder (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp|Alle filer (*.*)|*.*";
    /// <summary>
    /// In a dialog filter, description and pattern list alternate, separated by '|'. The first pair
    /// is the one the dialog opens with, and it covers both images and video.
    /// </summary>
    private const string MediaFilter = "Billeder og video|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp;*.mp4;*.m4v;*.mov;*.webm;*.mkv;*.avi;*.gif;*.mpg;*.mpeg;*.wmv|Video (*.mp4;*.mov;*.webm;*.mkv;*.avi;*.gif)|*.mp4;*.m4v;*.mov;*.webm;*.mkv;*.avi;*.gif;*.mpg;*.mpeg;*.wmv|Billeder (*.png;*.jpg;*.bmp;*.tif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp|Alle filer (*.*)|*.*";
    /// <summary>
    /// Used by both the open and the save dialogs, and matches the DefaultExt that SaveAs sets.
    /// </summary>
    private const string ProjectFilter = "TaldeTra-projekt (*.vwarp)|*.vwarp";

    /// <summary>
    /// Row labels for the corner boxes. Index i labels Corners[i], so this order has to follow the
    /// index order that the Corners type uses.
    /// </summary>
    private static readonly string[] CornerNames = { "Øverst venstre", "Øverst højre", "Nederst højre", "Nederst venstre" };
    /// <summary>
    /// WarpCombo entry 0 means corner pin without a mesh. Entry k+1 means a square mesh of
    /// MeshSizes[k], so the combo's items must stay in this order.
    /// </summary>
    private static readonly int[] MeshSizes = { 4, 8, 16 };

    /// <summary>
    /// Owned by this window and disposed in OnClosing. Its events are wired once in the constructor
    /// and outlive any document swap.
    /// </summary>
    private readonly OutputWindow _output = new OutputWindow();
    /// <summary>
    /// Indexed as [corner, axis]: axis 0 holds X and axis 1 holds Y, both in output pixels.
    /// </summary>
    private readonly TextBox[,] _cornerBoxes = new TextBox[4, 2];

    /// <summary>
    /// Replaced only through SetDocument, which moves the Changed subscription to the new instance.
    /// </summary>
    private ProjectDocument _document = new ProjectDocument();
    /// <summary>
    /// Created on first use in RenderPreview. It is set to null after a failed render, so the next
    /// render builds a fresh one.
    /// </summary>
    private OffscreenRenderer? _previewRenderer;
    private WriteableBitmap? _previewBitmap;
    /// <summary>
    /// Reused from frame to frame. RenderPreview allocates a new buffer only when width × height ×
    /// 4 no longer matches.
    /// </summary>
    private byte[] _previewPixels = Array.Empty<byte>();
    /// <summary>
    /// True while code is writing values into controls. Every handler that turns a control change
    /// into an edit returns early while it is set.
    /// </summary>
    private bool _updating;

    // Afspilningen bor i Media-laget; timeren driver den og tegner forhåndsvisningen.
    private readonly PlaybackEngine _playback = new PlaybackEngine();
    /// <summary>
    /// 33 ms gives roughly 30 ticks a second. Each tick also measures the output rate and checks
    /// for due scene changes.
    /// </summary>
    private readonly DispatcherTimer _playbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };

    // Mens slideren trækkes, ændres værdien direkte uden historik. Når du slipper
    // sliderknappen, gemmes hele trækket som ét trin, der kan fortrydes.
    private Surface? _sliderSurface;
    /// <summary>
    /// These hold the values from before the drag. OnSliderDragCompleted hands them to CommitDrag
    /// as the "before" side of the single undo step.
    /// </summary>
    private double _sliderBrightness;
    private double _sliderContrast;
    private PlaybackSettings _sliderPlayback = PlaybackSettings.Default;

    // Ændringer gemmes automatisk som sikkerhedskopi hvert minut, og loggen får
    // jævnligt en statuslinje om outputtet.
    private readonly DispatcherTimer _healthTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// The interval only sets how often a backup is checked for. OnAutosaveTick writes nothing
    /// unless the history version moved since the last copy.
    /// </summary>
    private readonly DispatcherTimer _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Compared with History.Version. The value -1 means no backup matches the current edits, so
    /// the next tick with a dirty document writes one.
    /// </summary>
    private long _autosavedVersion = -1;

    /// <summary>
    /// The active scene id that playback was last restarted for. OnDocumentChanged compares it with
    /// the project's ActiveSceneId to detect a scene switch.
    /// </summary>
    private Guid? _shownSceneId;
    /// <summary>
    /// Set only while ShowDialogWithScenesHeld has a modal dialog open. AdvanceScenesIfDue pauses
    /// its clocks while it is set.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// Marks that the preview must be drawn once more on the next playback tick even though nothing
    /// is moving.
    /// </summary>
    private bool _previewStale;
    /// <summary>
    /// Picks the next scene when all surfaces change scene together. Per-surface sequencers are
    /// kept separately in _surfaceSequencer.
    /// </summary>
    private readonly SceneSequencer _sequencer = new SceneSequencer();
    private readonly Stopwatch _sceneWatch = new Stopwatch();
    /// <summary>
    /// These maps are keyed by surface id and used only in the independent mode: the scene each
    /// surface shows, its own clock, and its own sequencer. The first two are cleared whenever the
    /// active scene changes.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _surfaceScene = new Dictionary<Guid, Guid>();
    private readonly Dictionary<Guid, Stopwatch> _surfaceWatch = new Dictionary<Guid, Stopwatch>();
    private readonly Dictionary<Guid, SceneSequencer> _surfaceSequencer = new Dictionary<Guid, SceneSequencer>();
    /// <summary>
    /// Started at once, so the first rate measurement covers the time since the window was created.
    /// </summary>
    private readonly Stopwatch _rateWatch = Stopwatch.StartNew();

    public MainWindow()
    {
        // InitializeComponent has to run first, because BuildCornerBoxes and the event hookups use
        // elements declared in XAML, such as CornerGrid and Editor.
        InitializeComponent();
        BuildCornerBoxes();
        Editor.SelectionChanged += OnEditorSelectionChanged;
        // BeginInvoke posts the status update onto the window's dispatcher, so the output may
        // raise these events from any thread.
        _output.StateChanged += _ => Dispatcher.BeginInvoke(UpdateOutputStatus);
        _output.Failed += message => Dispatcher.BeginInvoke(() => SetStatus("Outputtet stoppede: " + message));
        // Problems and state changes go straight to the log without the dispatcher, because they
        // touch no WPF controls.
        _output.Problem += AppLog.Error;
        _output.StateChanged += state => AppLog.Write($"OUTPUT  {state}");
        VideoPlayer.UnexpectedFailure += (path, e)
            => AppLog.Error($"Videoen {Path.GetFileName(path)} stoppede uventet", e);
        // Reads _outputRate, which MeasureOutputRate updates about once a second on the playback
        // timer.
        _healthTimer.Tick += (_, _) => AppLog.Health(
            $"output {_output.State}, {_outputRate:0} billeder/s, scene {_document.ActiveScene?.Name ?? "ingen"} af {_document.Project.Scenes.Count}");
        _healthTimer.Start();
        // SystemEvents holds a static reference to this handler, so OnClosing removes it again.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        // Talfelterne markerer hele teksten, når du går ind i dem.
        foreach (var box in new[] { StartBox, SceneSecondsBox, FadeSecondsBox })
            SelectAllOnFocus(box);

        _playbackTimer.Tick += OnPlaybackTick;
        // The timer starts before any document is set. OnPlaybackTick only reads _document and
        // _playback, which already exist from the field initializers.
        _playbackTimer.Start();

        // Piletasterne flytter den valgte surface – med Shift ti gange længere.
        // PageUp/PageDown skifter scene.
        PreviewKeyDown += OnPreviewKeyDown;
        Closing += OnClosing;

        // The field already holds a fresh document, but SetDocument is still needed to subscribe
        // to Changed, hand the document to Editor and the output, and fill the panels.
        SetDocument(new ProjectDocument());
        UpdateOutputStatus();

        Editor.ContextRequested += (surface, _) => ShowSurfaceMenu(surface, Editor);
        SelectAllOnFocus(ScaleBox);
        SelectAllOnFocus(RotateBox);

        _autosaveTimer.Tick += OnAutosaveTick;
        _autosaveTimer.Start();

        // args[0] is the program's own path, so args[1] is the first user argument, for example a
        // project file opened from the shell.
        var args = Environment.GetCommandLineArgs();
        if (args.Length > 1 && File.Exists(args[1]))
        {
            // Åbningen bliver stående til vinduet er klar – gendannelsesspørgsmålet er en
            // dialog, og den skal have noget at stå ovenpå.
            var path = args[1];
            Loaded += (_, _) => OpenProject(path);
        }
        else
        {
            // With no file argument, only the backup of an unsaved project is offered, because
            // TryRecover(null) looks at the unnamed autosave path.
            Loaded += (_, _) =>
            {
                if (TryRecover(null) is { } recovered)
                    SetDocument(recovered);
            };
        }
    }

    /// <summary>
    /// Opens a project from a path, preferring a newer backup if the user accepts it. Missing media
    /// files are reported in the status line instead of failing the open.
    /// </summary>
    private void OpenProject(string path)
    {
        try
        {
            // Recovery is checked before the file is read. When the backup is accepted,
            // ProjectDocument.Open is never called for this path.
            if (TryRecover(path) is { } recovered)
            {
                // Gendannelsen afløser det åbne projekt – FilePath peger stadig på det, så
                // Ctrl+S gemmer rettelsen tilbage i projektfilen og fjerner sikkerhedskopien.
                SetDocument(recovered);
                SetStatus("Fortsætter med den automatisk gemte udgave. Den er ikke gemt i projektfilen endnu – tryk Gem for at beholde den.");
                return;
            }

            SetDocument(ProjectDocument.Open(path));
            // Counts surfaces whose media path is set but no longer exists on disk. Surfaces
            // showing the test pattern have a null path and are not counted.
            var missing = _document.Project.Surfaces.Count(s => s.MediaPath is not null && !File.Exists(s.MediaPath));
            SetStatus(missing == 0
                ? $"Åbnet: {path}"
                : $"Åbnet, men {missing} mediefil(er) mangler. De er markeret med rødt og kan vælges igen under Egenskaber.");
        }
        catch (ProjectFileException e)
        {
            // Only ProjectFileException is caught and shown here. Any other exception from Open or
            // TryRecover propagates to the caller.
            MessageBox.Show(this, e.Message, "TaldeTra", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Swaps in a new document and resyncs everything that depends on it.
    /// </summary>
    private void SetDocument(ProjectDocument document)
    {
        // The handler is unsubscribed from the old document first, so edits still reaching it can
        // no longer drive this window.
        _document.Changed -= OnDocumentChanged;
        _document = document;
        _document.Changed += OnDocumentChanged;
        Editor.Document = document;
        Editor.ResetView();
        // Monitors are refreshed before the output target is set, because RefreshMonitors reads
        // the new project's monitor fields through ProjectTarget.
        RefreshMonitors();
        _output.Target = ProjectTarget();
        // Called directly so playback, the output scene and the panels match the new document at
        // once, without waiting for its first change.
        OnDocumentChanged();
    }

    /// <summary>
    /// Runs after every change to the document. It does the cheap syncing at once and defers the
    /// full panel refresh.
    /// </summary>
    private void OnDocumentChanged()
    {
        // Sync gets the whole project on every change, together with the play-once rule and the
        // fade length.
        _playback.Sync(_document.Project, PlayScenesOnce, _document.Project.SceneSettings.FadeSeconds);

        // Skifter den aktive scene, starter medierne forfra og scenetiden begynder igen.
        if (_shownSceneId != _document.Project.ActiveSceneId)
        {
            _shownSceneId = _document.Project.ActiveSceneId;
            _playback.RestartAll();
            _sceneWatch.Restart();
            _surfaceScene.Clear();
            _surfaceWatch.Clear();
            _previewStale = true;
        }

        // A new snapshot is pushed on every change, so the output follows edits even when no video
        // is playing.
        _output.Scene = CurrentScene();
        Editor.Refresh();
        // Many changes in one dispatcher turn queue only one RefreshUi. At Render priority it runs
        // before the next frame is drawn.
        if (_refreshQueued) return;

        _refreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, RefreshUi);
    }

    private bool _refreshQueued;

    /// <summary>
    /// Rebuilds every panel from the document and then redraws the preview.
    /// </summary>
    private void RefreshUi()
    {
        // The flag is cleared first, so a change made during this refresh queues a new one instead
        // of being lost.
        _refreshQueued = false;
        _updating = true;
        try
        {
            var name = _document.FilePath is null ? "Nyt projekt" : Path.GetFileNameWithoutExtension(_document.FilePath);
            // For an unsaved edit to "show.vwarp" the title reads "show •" followed by the program
            // name. A new project shows "Nyt projekt" instead.
            Title = name + (_document.IsDirty ? " •" : "") + " – TaldeTra";
            var history = _document.History;
            UndoButton.IsEnabled = history.CanUndo;
            RedoButton.IsEnabled = history.CanRedo;
            UndoButton.ToolTip = history.CanUndo ? $"Fortryd: {history.UndoName} (Ctrl+Z)" : "Intet at fortryde (Ctrl+Z)";
            RedoButton.ToolTip = history.CanRedo ? $"Gentag: {history.RedoName} (Ctrl+Y)" : "Intet at gentage (Ctrl+Y)";
            GridToggle.IsChecked = _document.Project.Output.TestPattern == TestPattern.Grid;

            var surfaces = _document.Project.Surfaces;
            // Rows are numbered from 1 for display, while the list index stays zero-based.
            var rows = surfaces.Select((s, i) => new SurfaceRow(i + 1, s)).ToList();
            SurfaceList.ItemsSource = rows;
            SurfaceList.SelectedItem = rows.FirstOrDefault(r => r.Surface == Editor.Selected);
            NoSurfacesText.Visibility = surfaces.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            SelectMonitorInCombo();
            RefreshScenes();
            RefreshProperties();
        }
        finally
        {
            _updating = false;
        }
        // The preview is drawn after _updating is cleared, outside the try block, so a render
        // failure cannot leave the flag set.
        RenderPreview();
    }

    /// <summary>
    /// Fills the properties panel from the selected surface. With no selection, only the
    /// placeholder text is shown.
    /// </summary>
    private void RefreshProperties()
    {
        var surface = Editor.Selected;
        DeleteButton.IsEnabled = surface is not null;
        PropertiesPanel.Visibility = surface is null ? Visibility.Collapsed : Visibility.Visible;
        NoSelectionText.Visibility = surface is null ? Visibility.Visible : Visibility.Collapsed;
        if (surface is null) return;

        // A box that has keyboard focus is skipped, so a refresh while the user is typing does not
        // overwrite the text.
        if (!NameBox.IsKeyboardFocused) NameBox.Text = surface.Name;
        VisibleBox.IsChecked = surface.Visible;
        FlipHorizontalBox.IsChecked = surface.FlipHorizontal;
        FlipVerticalBox.IsChecked = surface.FlipVertical;

        if (surface.MediaPath is null)
        {
            MediaName.Text = "Testmønster";
            MediaDetail.Text = "Surfacen viser sit nummer og gitter, indtil du vælger et billede eller trækker et ind.";
        }
        else if (File.Exists(surface.MediaPath))
        {
            MediaName.Text = Path.GetFileName(surface.MediaPath);
            MediaDetail.Text = Path.GetDirectoryName(surface.MediaPath) ?? "";
        }
        else
        {
            MediaName.Text = "Mangler: " + Path.GetFileName(surface.MediaPath);
            MediaDetail.Text = "Filen findes ikke længere her: " + surface.MediaPath;
        }
        ClearMediaButton.IsEnabled = surface.MediaPath is not null;

        // Scale/Roter er handlinger, ikke værdier – de har altid udgangspunkt i 100 %/0° og
        // sender et skridt ud når du trykker Enter eller forlader feltet med ændringer i.
        if (!ScaleBox.IsKeyboardFocused) ScaleBox.Text = "100";
        if (!RotateBox.IsKeyboardFocused) RotateBox.Text = "0";

        RefreshWarpProperties(surface);
        RefreshMaskProperties(surface);
        RefreshPlaybackProperties(surface);

        // Corners are stored normalized to 0–1 and shown in output pixels. On a 1920 × 1080
        // output, X = 0.5 shows as 960.
        var output = Editor.OutputPixels;
        for (int i = 0; i < 4; i++)
        {
            Vec2 corner = surface.Corners[i];
            SetBoxText(_cornerBoxes[i, 0], corner.X * output.Width);
            SetBoxText(_cornerBoxes[i, 1], corner.Y * output.Height);
        }
    }

    /// <summary>
    /// Writes the rounded value unless the box is being edited. This keeps the text equal to
    /// BoxText(value), which the commit handlers compare against.
    /// </summary>
    private static void SetBoxText(TextBox box, double value)
    {
        if (!box.IsKeyboardFocused)
            box.Text = BoxText(value);
    }

    /// <summary>
    /// The rounded text a box shows for a value. A commit handler that still finds it there leaves
    /// the value alone, so passing through a box changes nothing.
    /// </summary>
    private static string BoxText(double value) => value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Renders the current scene offscreen at a fixed width of 1280 and hands the bitmap to the
    /// editor as its background.
    /// </summary>
    private void RenderPreview()
    {
        try
        {
            const int width = 1280;
            var output = Editor.OutputPixels;
            // The height keeps the output's aspect ratio. For 1920 × 1080 it is round(1280 × 1080
            // / 1920) = 720, and it is never below 1.
            int height = Math.Max(1, (int)Math.Round(width * output.Height / output.Width));
            _previewRenderer ??= new OffscreenRenderer(false);
            // At 1280 × 720 the buffer holds 1280 × 720 × 4 = 3,686,400 bytes, four bytes per
            // pixel to match Bgr32 and the stride width × 4.
            if (_previewPixels.Length != width * height * 4) _previewPixels = new byte[width * height * 4];
            var pixels = _previewPixels;
            _previewRenderer.Render(CurrentScene(), width, height, pixels);

            // The bitmap is recreated only when its size changes. Otherwise WritePixels overwrites
            // the existing one in place.
            if (_previewBitmap is null || _previewBitmap.PixelWidth != width || _previewBitmap.PixelHeight != height)
                _previewBitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
            _previewBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            Editor.Preview = _previewBitmap;
        }
        catch (Exception e)
        {
            // After a failure the renderer is dropped and disposed, so the next call starts from a
            // new one instead of reusing a broken one.
            AppLog.Error("Forhåndsvisningen kunne ikke tegnes og bygges op igen", e);
            var broken = _previewRenderer;
            _previewRenderer = null;
            try { broken?.Dispose(); } catch (Exception error) { AppLog.Error("Forhåndsvisningen kunne ikke frigives", error); }
            Editor.Preview = null;
            SetStatus("Forhåndsvisningen kunne ikke tegnes: " + e.Message);
        }
    }

    private void SetStatus(string text) => StatusText.Text = text;

    /// <summary>
    /// Returns true when it is fine to drop the current document.
    /// </summary>
    private bool ConfirmDiscard()
    {
        if (!_document.IsDirty)
            return true;

        // Yes returns the save result, so a cancelled Save As also cancels the caller. No deletes
        // the backup, so the discarded edits are not offered for recovery later. Cancel or closing
        // the box returns false.
        switch (MessageBox.Show(this, "Vil du gemme ændringerne i projektet?", "TaldeTra",
                                MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
        {
            case MessageBoxResult.Yes:
                return Save();
            case MessageBoxResult.No:
                DeleteAutosave(_document.FilePath);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A document that has never been saved goes through the Save As dialog.
    /// </summary>
    private bool Save()
    {
        if (_document.FilePath is null)
            return SaveAs();
        return SaveTo(_document.FilePath);
    }

    private bool SaveAs()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = ProjectFilter,
            DefaultExt = ".vwarp",
            AddExtension = true,
        };
        // Only the file name is prefilled. The dialog chooses its own starting folder.
        if (_document.FilePath is not null)
            dialog.FileName = Path.GetFileName(_document.FilePath);

        // SaveTo runs only when the dialog returned true. A cancelled dialog returns false without
        // saving.
        return dialog.ShowDialog(this) == true && SaveTo(dialog.FileName);
    }

    /// <summary>
    /// Saves to the given path and clears the backups that the save makes stale.
    /// </summary>
    private bool SaveTo(string path)
    {
        try
        {
            // The project name follows the file name, so saving as "lobby.vwarp" stores the name
            // "lobby".
            _document.Project.Name = Path.GetFileNameWithoutExtension(path);
            var previous = _document.FilePath;
            _document.Save(path);
            // Both backups are removed. When saving a new project the previous path is null, which
            // deletes the unnamed backup. When saving under a new name, the old file's ".autosave"
            // is deleted as well.
            DeleteAutosave(previous);
            DeleteAutosave(path);
            // Recording the saved version makes OnAutosaveTick skip until the history moves past
            // it.
            _autosavedVersion = _document.History.Version;
            SetStatus("Gemt: " + path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Projektet kunne ikke gemmes.\n\n" + e.Message, "TaldeTra", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Starts an empty project after the user agrees to drop or save unsaved changes.
    /// </summary>
    private void OnNew(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        SetDocument(new ProjectDocument());
        SetStatus("Nyt projekt");
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = ProjectFilter };
        if (dialog.ShowDialog(this) == true)
            OpenProject(dialog.FileName);
        // "Nej" may have deleted the backup of edits that are still open, when the dialog is
        // cancelled or the file can't be read, so the next tick writes it again.
        _autosavedVersion = -1;
    }

    private void OnSave(object sender, RoutedEventArgs e) => Save();
    private void OnSaveAs(object sender, RoutedEventArgs e) => SaveAs();
    private void OnUndo(object sender, RoutedEventArgs e) => _document.History.Undo();
    private void OnRedo(object sender, RoutedEventArgs e) => _document.History.Redo();

    private void OnResetView(object sender, RoutedEventArgs e) => Editor.ResetView();

    private void OnAddSurface(object sender, RoutedEventArgs e)
    {
        // The new surface is selected at once, so its properties panel opens.
        var surface = _document.AddSurface();
        Editor.Select(surface);
    }

    private void OnDeleteSurface(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is { } surface)
            _document.RemoveSurface(surface);
    }

    private void OnToggleGrid(object sender, RoutedEventArgs e)
    {
        // Flips between Grid and None. Any other TestPattern value counts as "not Grid" and
        // becomes Grid.
        _document.SetTestPattern(_document.Project.Output.TestPattern == TestPattern.Grid
            ? TestPattern.None
            : TestPattern.Grid);
    }

    private void OnGridToggled(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked in RefreshUi would otherwise write the same pattern back as a new
        // edit.
        if (_updating) return;
        _document.SetTestPattern(GridToggle.IsChecked == true
            ? TestPattern.Grid
            : TestPattern.None);
    }

    private void OnSurfaceListSelection(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        // A click on empty space gives no row, which deselects the surface in the editor.
        Editor.Select((SurfaceList.SelectedItem as SurfaceRow)?.Surface);
    }

    private void OnRowToggleVisible(object sender, RoutedEventArgs e)
    {
        // The button sits inside a row, so its DataContext is the SurfaceRow it belongs to.
        if ((sender as FrameworkElement)?.DataContext is SurfaceRow row)
            _document.SetVisible(row.Surface, !row.Surface.Visible);
    }

    /// <summary>
    /// Mirrors a selection made in the editor into the list and the properties panel.
    /// </summary>
    private void OnEditorSelectionChanged()
    {
        // _updating keeps the list's own selection handler from feeding the selection straight
        // back into Editor.Select.
        _updating = true;
        try
        {
            SurfaceList.SelectedItem = (SurfaceList.ItemsSource as IEnumerable<SurfaceRow>)
                ?.FirstOrDefault(r => ReferenceEquals(r.Surface, Editor.Selected));
            RefreshProperties();
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Builds the corner rows in code: a label in column 0 and the X and Y boxes in columns 1 and
    /// 2, one grid row per corner.
    /// </summary>
    private void BuildCornerBoxes()
    {
        for (int corner = 0; corner < 4; corner++)
        {
            CornerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock
            {
                Text = CornerNames[corner],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
            };
            Grid.SetRow(label, corner);
            CornerGrid.Children.Add(label);

            for (int axis = 0; axis < 2; axis++)
            {
                // The (corner, axis) tuple in Tag is what OnCornerCommit pattern-matches to know
                // which value the box edits.
                var box = new TextBox
                {
                    Tag = (corner, axis),
                    Margin = new Thickness(6, 0, 0, 6),
                    ToolTip = axis == 0 ? "X: pixels fra venstre kant" : "Y: pixels fra øverste kant",
                };
                // Leaving the box commits it. Enter moves focus to the editor through
                // OnTextBoxKeyDown, which also ends in LostFocus.
                box.LostFocus += OnCornerCommit;
                box.KeyDown += OnTextBoxKeyDown;
                SelectAllOnFocus(box);
                Grid.SetRow(box, corner);
                Grid.SetColumn(box, axis + 1);
                CornerGrid.Children.Add(box);
                _cornerBoxes[corner, axis] = box;
            }
        }
    }

    /// <summary>Så du kan taste en ny værdi med det samme i stedet for at slette den gamle.</summary>
    private static void SelectAllOnFocus(TextBox box)
    {
        // Only the first click into an unfocused box is taken over. Later clicks place the caret
        // normally.
        box.GotKeyboardFocus += (_, _) => box.SelectAll();
        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (box.IsKeyboardFocusWithin) return;
            // Selve mus-slip'et ville flytte markøren og fravælge det hele bagefter –
            // derfor markeres der først når vi har fat i feltet.
            box.Focus();
            e.Handled = true;
        };
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter bekræfter: fokus flyttes til editoren, så feltet gemmes og piletasterne styrer surfacen igen.
            Editor.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Renames the selected surface when the name box loses focus.
    /// </summary>
    private void OnNameCommit(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        var name = NameBox.Text.Trim();
        // A name that is empty after trimming is rejected and the box shows the current name
        // again.
        if (name.Length == 0)
        {
            NameBox.Text = surface.Name;
            return;
        }
        _document.SetName(surface, name);
    }

    private void OnFlipClicked(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        // Both flags are sent together, taken from the two check boxes, so one click records the
        // full flip state.
        _document.SetFlip(surface, FlipHorizontalBox.IsChecked == true, FlipVerticalBox.IsChecked == true);
    }

    private void OnVisibleClicked(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        _document.SetVisible(surface, VisibleBox.IsChecked == true);
    }

    /// <summary>
    /// Turns a typed corner coordinate in pixels back into a normalized corner move.
    /// </summary>
    private void OnCornerCommit(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface || sender is not TextBox box ||
            box.Tag is not (int corner, int axis))
            return;
        var output = Editor.OutputPixels;
        var current = surface.Corners[corner];
        // If the box still shows the rounded text for the stored value, nothing was typed. Leaving
        // the box must then not round the corner to the shown value.
        if (box.Text == BoxText(axis == 0 ? current.X * output.Width : current.Y * output.Height)) return;

        // Both "960,5" and "960.5" parse as 960.5, because the comma is swapped for a dot before
        // parsing with the invariant culture. Text that does not parse, and infinity, fall through
        // to RefreshProperties, which restores the stored value.
        if (!double.TryParse(box.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double pixels) || !double.IsFinite(pixels))
        {
            RefreshProperties();
            return;
        }

        // On a 1920-pixel-wide output, typing 1000 for X gives 1000 / 1920 ≈ 0.521. The Y
        // component of the corner keeps its value.
        var moved = axis == 0
            ? current with { X = pixels / output.Width }
            : current with { Y = pixels / output.Height };
        _document.SetCorners(surface, surface.Corners.WithCorner(corner, moved), "Flyt hjørne");
        // This call rewrites the box with the rounded stored value, because a typed value can
        // carry more decimals than the box shows.
        RefreshProperties();
    }

    private void OnChooseMedia(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is not { } surface) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = MediaFilter };
        // The dialog goes through ShowDialogWithScenesHeld, so scene changes wait while the user
        // is choosing a file.
        if (ShowDialogWithScenesHeld(dialog))
            _document.SetMedia(surface, dialog.FileName);
    }

    private void OnClearMedia(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is { } surface)
            _document.SetMedia(surface, null);
    }

    /// <summary>
    /// Sikkerhedskopien af et projekt, der endnu ikke er gemt.
    /// </summary>
    private static string UnsavedAutosavePath => Path.Combine(AppLog.Directory, "autosave", "Unavngivet.vwarp");

    /// <summary>
    /// A saved project keeps its backup beside the file, for example "show.vwarp.autosave". An
    /// unsaved project uses one shared file in the log folder.
    /// </summary>
    private static string AutosavePathFor(string? projectPath) =>
        projectPath is null ? UnsavedAutosavePath : projectPath + ".autosave";

    /// <summary>
    /// Writes a backup copy at most once per history version, and only while there are unsaved
    /// changes.
    /// </summary>
    private void OnAutosaveTick(object? sender, EventArgs e)
    {
        // Skips when nothing is unsaved or when this exact version is already backed up.
        if (!_document.IsDirty || _document.History.Version == _autosavedVersion)
            return;
        try
        {
            // The copy is written with SaveCopy, which leaves FilePath and the dirty state to the
            // real save.
            _document.SaveCopy(AutosavePathFor(_document.FilePath));
            _autosavedVersion = _document.History.Version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            AppLog.Error("Sikkerhedskopien kunne ikke skrives", ex);
        }
    }

    private static void DeleteAutosave(string? projectPath)
    {
        try
        {
            // File.Delete does nothing when the file does not exist, so this can be called whether
            // or not a backup was written.
            File.Delete(AutosavePathFor(projectPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Sikkerhedskopien kunne ikke fjernes", e);
        }
    }

    /// <summary>
    /// Findes der en nyere sikkerhedskopi end projektfilen spørges der om gendannelse. "Nej"
    /// sletter kopien, så spørgsmålet ikke dukker op igen næste gang.
    /// </summary>
    private ProjectDocument? TryRecover(string? projectPath)
    {
        // Returns a recovered document, or null when there is no backup, it is stale, the user
        // declines, or it cannot be read.
        var backup = AutosavePathFor(projectPath);
        if (!File.Exists(backup))
            return null;

        var backupTime = File.GetLastWriteTime(backup);
        // A project file written at or after the backup's time makes the backup stale. For an
        // unsaved project there is no file to compare, so any backup is offered.
        if (projectPath is not null && File.Exists(projectPath) && File.GetLastWriteTime(projectPath) >= backupTime)
        {
            // Projektet er gemt efter sikkerhedskopien – kopien er forældet.
            DeleteAutosave(projectPath);
            return null;
        }

        var source = projectPath is null ? "et projekt, der ikke var gemt" : $"\"{Path.GetFileNameWithoutExtension(projectPath)}\"";
        var answer = MessageBox.Show(this,
            $"TaldeTra blev ikke lukket normalt sidst. Der findes en automatisk gemt udgave af {source} fra {backupTime:d. MMMM} kl. {backupTime:HH:mm}.\n\n" +
            "Vil du fortsætte med den?\n\n" +
            "Vælger du Nej, slettes den automatisk gemte udgave.",
            "TaldeTra", MessageBoxButton.YesNo, MessageBoxImage.Question);

        // The backup is kept only on an explicit Yes. Closing the box also deletes it.
        if (answer != MessageBoxResult.Yes)
        {
            DeleteAutosave(projectPath);
            return null;
        }

        try
        {
            // The project path goes along with the backup, so the recovered document saves back to
            // the original file.
            var document = ProjectDocument.OpenRecovered(backup, projectPath);
            AppLog.Write($"GENDANNET  automatisk gemt udgave fra {backupTime:yyyy-MM-dd HH:mm}");
            return document;
        }
        catch (ProjectFileException e)
        {
            MessageBox.Show(this, "Den automatisk gemte udgave kunne ikke læses.\n\n" + e.Message,
                "TaldeTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private void OnSnapToggled(object sender, RoutedEventArgs e)
    {
        // The check allows for this handler running before Editor has been assigned.
        if (Editor is not null) Editor.SnapEnabled = SnapToggle.IsChecked == true;
    }

    /// <summary>
    /// Applies a one-off scale to the selected surface around its center and then resets the box.
    /// </summary>
    private void OnScaleCommit(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        // "150 %" becomes 150, which scales the corners by 1.5. Values of 1 or less, 5000 or more,
        // or exactly 100 make no edit.
        var text = ScaleBox.Text.Trim().TrimEnd('%').Trim();
        if (double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double percent) &&
            percent > 1 && percent < 5000 && percent != 100)
        {
            _document.SetCorners(surface, surface.Corners.Scaled(surface.Corners.Center, percent / 100.0), "Skalér surface");
        }
        // Standardværdien står der altid – den ændrer ikke surfacen, før du trykker ind.
        ScaleBox.Text = "100";
    }

    private void OnRotateCommit(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        var text = RotateBox.Text.Trim().TrimEnd('°').Trim();
        // "90°" becomes π/2 radians. Zero and magnitudes above 360 make no edit. The output's
        // aspect ratio, for example 1920 / 1080 ≈ 1.78, is passed along with the angle.
        if (double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double degrees) &&
            Math.Abs(degrees) > 0 && Math.Abs(degrees) <= 360)
        {
            var output = Editor.OutputPixels;
            _document.SetCorners(surface, surface.Corners.Rotated(surface.Corners.Center,
                degrees * Math.PI / 180.0, output.Width / output.Height), "Rotér surface");
        }
        RotateBox.Text = "0";
    }

    private void OnSceneUp(object sender, RoutedEventArgs e)
    {
        // Moves the active scene one place earlier in the list. It does nothing when no scene is
        // active.
        if (_document.ActiveScene is { } scene)
            _document.MoveScene(scene, -1);
    }

    private void OnSceneDown(object sender, RoutedEventArgs e)
    {
        if (_document.ActiveScene is { } scene)
            _document.MoveScene(scene, 1);
    }

    private void OnSurfaceListRightClick(object sender, MouseButtonEventArgs e)
    {
        // Et højreklik hvor som helst i rækken vælger surfacen og åbner dens menu.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not SurfaceRow row) return;
        Editor.Select(row.Surface);
        ShowSurfaceMenu(row.Surface, SurfaceList);
        e.Handled = true;
    }

    /// <summary>
    /// Builds the right-click menu anew each time it opens. Menu labels and enabled states reflect
    /// the surface's state at the moment it opens.
    /// </summary>
    private void ShowSurfaceMenu(Surface? surface, UIElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };

        // Each item is added in call order, so the order of the calls below is the order of the
        // menu.
        void Item(string text, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = text, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        if (surface is null)
        {
            // With no surface under the mouse, the menu holds only commands that work on the whole
            // output.
            Item("Ny surface", () => Editor.Select(_document.AddSurface()));
            Item(GridToggle.IsChecked == true ? "Skjul testgitter" : "Vis testgitter", () => OnToggleGrid(this, new RoutedEventArgs()));
            Item("Vis hele outputtet", Editor.ResetView);
        }
        else
        {
            var surfaces = _document.Project.Surfaces;
            // The surface's current index sets whether moving it to either end is enabled.
            int index = surfaces.IndexOf(surface);
            Item("Omdøb", () => { NameBox.Focus(); NameBox.SelectAll(); });
            Item("Dupliker", () => Editor.Select(_document.DuplicateSurface(surface)));
            Item(surface.Visible ? "Skjul på outputtet" : "Vis på outputtet", () => _document.SetVisible(surface, !surface.Visible));
            Item(surface.FlipHorizontal ? "Fjern spejlvending" : "Spejlvend (bagprojektion)",
                () => _document.SetFlip(surface, !surface.FlipHorizontal, surface.FlipVertical));
            menu.Items.Add(new Separator());
            // Moving to index Count − 1 is disabled when the surface is already last, and moving
            // to 0 is disabled when it is already first.
            Item("Læg forrest", () => _document.MoveSurface(surface, surfaces.Count - 1), index < surfaces.Count - 1);
            Item("Send bagest", () => _document.MoveSurface(surface, 0), index > 0);
            menu.Items.Add(new Separator());
            Item("Ny maske", () => OnAddMask(this, new RoutedEventArgs()));
            Item("Ret ud til en lige firkant", () =>
            {
                var c = surface.Corners;
                // Takes the bounding box of the four corners. Corners (0.1,0.2), (0.6,0.15),
                // (0.65,0.7) and (0.05,0.75) give left 0.05, top 0.15, width 0.6 and height 0.6.
                double left = Math.Min(Math.Min(c.TopLeft.X, c.TopRight.X), Math.Min(c.BottomLeft.X, c.BottomRight.X));
                double right = Math.Max(Math.Max(c.TopLeft.X, c.TopRight.X), Math.Max(c.BottomLeft.X, c.BottomRight.X));
                double top = Math.Min(Math.Min(c.TopLeft.Y, c.TopRight.Y), Math.Min(c.BottomLeft.Y, c.BottomRight.Y));
                double bottom = Math.Max(Math.Max(c.TopLeft.Y, c.TopRight.Y), Math.Max(c.BottomLeft.Y, c.BottomRight.Y));
                _document.SetCorners(surface, Quad.FromRect(left, top, right - left, bottom - top), "Ret ud til en firkant");
            });
            menu.Items.Add(new Separator());
            Item("Slet", () => _document.RemoveSurface(surface));
        }
        menu.IsOpen = true;
    }

    // ---------- Maske ----------

    private sealed record MaskRow(int Index, Mask Mask)
    {
        /// <summary>
        /// A disabled, inverted mask named "Maske 2" shows as "Maske 2  (slået fra)  ·  kun
        /// indenfor". The name is always shown, and a suffix is added only for each flag that
        /// differs from a plain mask.
        /// </summary>
        public string Label => Mask.Name
            + (Mask.Enabled ? "" : "  (slået fra)")
            + (Mask.Inverted ? "  ·  kun indenfor" : "")
            + (Mask.Smooth ? "  ·  friform" : "");
    }

    /// <summary>
    /// Lists the surface's masks and shows options only for the mask currently being edited.
    /// </summary>
    private void RefreshMaskProperties(Surface surface)
    {
        var rows = surface.Masks.Select((m, i) => new MaskRow(i, m)).ToList();
        MaskList.ItemsSource = rows;
        MaskList.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // An edit index of −1, or one that no longer fits the list after masks were removed,
        // leaves nothing selected and hides the options.
        int edited = Editor.EditMaskIndex;
        var current = edited >= 0 && edited < rows.Count ? rows[edited] : null;
        MaskList.SelectedItem = current;
        DeleteMaskButton.IsEnabled = DoneMaskButton.IsEnabled = current is not null;
        MaskOptionsPanel.Visibility = current is null ? Visibility.Collapsed : Visibility.Visible;
        if (current is null) return;

        MaskEnabledBox.IsChecked = current.Mask.Enabled;
        MaskSmoothBox.IsChecked = current.Mask.Smooth;
        MaskInvertedBox.IsChecked = current.Mask.Inverted;
    }

    /// <summary>
    /// Appends a new rectangle mask with a free name and opens it for editing.
    /// </summary>
    private void OnAddMask(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is not { } surface) return;
        // Numbering starts at count + 1 and skips names already taken. With "Maske 1" and "Maske
        // 3" present it tries 3, finds it taken, and uses 4.
        int number = surface.Masks.Length + 1;
        while (surface.Masks.Any(m => m.Name == $"Maske {number}")) number++;

        // En firkant midt på surfacen, så den næsten altid kan ses og trækkes med det samme.
        _document.SetMasks(surface, [.. surface.Masks, Mask.Rectangle($"Maske {number}", 0.35, 0.35, 0.30, 0.30)], "Ny maske");
        // Surface.Masks is read after SetMasks, so Length − 1 is the index of the mask just added.
        Editor.EditMaskIndex = surface.Masks.Length - 1;
    }

    private void OnDeleteMask(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is not { } surface) return;
        int index = Editor.EditMaskIndex;
        if (index < 0 || index >= surface.Masks.Length) return;
        // Editing is ended before the mask is removed, so the refresh caused by SetMasks never
        // uses an index that has shifted or gone.
        Editor.EditMaskIndex = -1;
        _document.SetMasks(surface, surface.Masks.Where((_, i) => i != index).ToArray(), "Slet maske");
    }

    private void OnDoneMask(object sender, RoutedEventArgs e) => Editor.EditMaskIndex = -1;

    private void OnMaskListSelection(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedItem during a refresh would otherwise re-enter and reset the edit index.
        if (_updating || MaskList.SelectedItem is not MaskRow row) return;
        Editor.EditMaskIndex = row.Index;
    }

    private void OnMaskOptionClicked(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        int index = Editor.EditMaskIndex;
        if (index < 0 || index >= surface.Masks.Length) return;

        // The array is cloned, so the surface's current masks stay untouched until SetMasks
        // records the change as one step.
        var masks = (Mask[])surface.Masks.Clone();
        masks[index] = masks[index].With(null,
            MaskInvertedBox.IsChecked == true,
            MaskSmoothBox.IsChecked == true,
            MaskEnabledBox.IsChecked == true,
            null);
        _document.SetMasks(surface, masks, "Ændr maske");
    }

    // ---------- Scener og flere medier ----------

    /// <summary>Med flere scener, der skifter når videoerne slutter, spilles hver video kun én gang.</summary>
    private bool PlayScenesOnce =>
        _document.Project.Scenes.Count > 1 && _document.Project.SceneSettings.Advance == SceneAdvance.WhenFinished;

    private bool ShowDialogWithScenesHeld(Microsoft.Win32.CommonDialog dialog)
    {
        // The playback timer keeps ticking while a modal dialog runs its message loop. The flag
        // lets AdvanceScenesIfDue pause the scene clocks, and finally clears it even if ShowDialog
        // throws.
        _dialogOpen = true;
        try { return dialog.ShowDialog(this) == true; }
        finally { _dialogOpen = false; }
    }

    /// <summary>
    /// Fills the scene list and the scene settings panel from the project.
    /// </summary>
    private void RefreshScenes()
    {
        var project = _document.Project;
        // Each row gets the project's surfaces along with its scene and its number, counted from
        // 1.
        var rows = project.Scenes.Select((s, i) => new SceneRow(i + 1, s, project.Surfaces)).ToList();
        SceneList.ItemsSource = rows;
        var current = rows.FirstOrDefault(r => r.Scene.Id == project.ActiveSceneId);
        SceneList.SelectedItem = current;
        if (current is not null) SceneList.ScrollIntoView(current);

        bool any = rows.Count > 0;
        NoScenesText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        SceneList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        SceneSettingsPanel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        DeleteSceneButton.IsEnabled = current is not null;
        // Previous and Next need at least two scenes. Up is disabled on the first scene and Down
        // on the last.
        PreviousSceneButton.IsEnabled = NextSceneButton.IsEnabled = rows.Count > 1;
        SceneUpButton.IsEnabled = current is not null && current.Number > 1;
        SceneDownButton.IsEnabled = current is not null && current.Number < rows.Count;

        if (current is not null && !SceneNameBox.IsKeyboardFocused) SceneNameBox.Text = current.Scene.Name;
        var settings = project.SceneSettings;
        // The enum values are used as combo indexes, so the items in each combo must stay in enum
        // order.
        SceneOrderCombo.SelectedIndex = (int)settings.Order;
        SceneAdvanceCombo.SelectedIndex = (int)settings.Advance;
        // Scenetiden gælder kun to skiftemåder – så står den væk når den ikke bruges
        SceneSecondsPanel.Visibility = settings.Advance == SceneAdvance.Manual ? Visibility.Collapsed : Visibility.Visible;
        SceneSecondsLabel.Text = settings.Advance == SceneAdvance.AfterSeconds ? "Sekunder pr. scene" : "Sekunder for scener uden video";
        SetBoxText(SceneSecondsBox, settings.Seconds);
        SetBoxText(FadeSecondsBox, settings.FadeSeconds);
        IndependentBox.IsChecked = settings.Independent;
        // Pr. vindue giver kun mening ved skift efter sekunder og videoslut – ikke ved manuelt skift
        IndependentBox.Visibility = settings.Advance == SceneAdvance.Manual ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sets the fade length from its box and then shows the stored value again.
    /// </summary>
    private void OnFadeSecondsCommit(object sender, RoutedEventArgs e)
    {
        // Unchanged text means the box was only passed through, so no history step is recorded.
        if (_updating || FadeSecondsBox.Text == BoxText(_document.Project.SceneSettings.FadeSeconds)) return;
        if (double.TryParse(FadeSecondsBox.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds)
            && double.IsFinite(seconds))
        {
            _document.SetSceneSettings(_document.Project.SceneSettings with { FadeSeconds = seconds }, "Overtoning");
        }
        // The box is rewritten either way. Text that does not parse returns to the stored value.
        SetBoxText(FadeSecondsBox, _document.Project.SceneSettings.FadeSeconds);
    }

    /// <summary>Skifter automatisk til den næste scene, når det er tid.</summary>
    private void AdvanceScenesIfDue()
    {
        // Runs on every playback tick and activates the next scene when the current one is done.
        var project = _document.Project;
        var settings = project.SceneSettings;
        // With one scene, manual advance, a global pause or an open dialog, every clock is stopped
        // rather than reset. The time already spent is kept for when advancing resumes.
        if (project.Scenes.Count <= 1 || settings.Advance == SceneAdvance.Manual || _playback.Paused || _dialogOpen)
        {
            _sceneWatch.Stop();
            foreach (var watch in _surfaceWatch.Values) watch.Stop();
            return;
        }

        if (settings.Independent)
        {
            AdvanceSurfacesIndependently(project, settings);
            return;
        }

        // The clock is restarted in OnDocumentChanged when the shown scene changes. Here it is
        // only resumed after a stop.
        if (!_sceneWatch.IsRunning) _sceneWatch.Start();

        double elapsed = _sceneWatch.Elapsed.TotalSeconds;
        if (elapsed < 0.5) return; // aldrig to skift på én gang

        // In AfterSeconds mode, or in WhenFinished mode with no players, the scene lasts Seconds.
        // With Seconds = 8 it changes once elapsed reaches 8. Otherwise it waits until every
        // player has finished.
        bool timeless = settings.Advance == SceneAdvance.AfterSeconds || !_playback.HasPlayers;
        if (timeless ? elapsed >= settings.Seconds : _playback.AllFinished)
        {
            // The next scene is chosen by the sequencer under the current order setting. A null
            // result leaves the current scene.
            var next = _sequencer.Next(project.Scenes, project.ActiveSceneId, settings.Order);
            if (next is not null) _document.ActivateScene(next);
        }
    }

    /// <summary>Skifter surfacene for sig – hver viser sin egen stump af projektet.</summary>
    private void AdvanceSurfacesIndependently(Project project, SceneSettings settings)
    {
        // The list is copied first, because ShowMedia changes the document while the loop runs.
        foreach (var surface in project.Surfaces.Where(s => s.Visible).ToList())
        {
            if (!_surfaceWatch.TryGetValue(surface.Id, out var watch)) _surfaceWatch[surface.Id] = watch = new Stopwatch();
            if (!watch.IsRunning) watch.Start();

            double elapsed = watch.Elapsed.TotalSeconds;
            if (elapsed < 0.5) continue;

            // No player means a still image or no media, which is timed by Seconds. A failed
            // player counts as ended, so a broken video does not block the change forever.
            var player = _playback.PlayerFor(surface);
            bool timeless = settings.Advance == SceneAdvance.AfterSeconds || player is null;
            bool ended = player is not null && (player.HasEnded || player.State == FrameSourceState.Failed);
            if (!(timeless ? elapsed >= settings.Seconds : ended)) continue;

            // Kun scener der rører netop denne surface – de andre passer deres eget
            var available = project.Scenes.Where(s => s.Media.GetValueOrDefault(surface.Id) is not null).ToList();
            if (available.Count == 0) continue;

            if (!_surfaceSequencer.TryGetValue(surface.Id, out var sequencer))
                _surfaceSequencer[surface.Id] = sequencer = new SceneSequencer();

            // A surface that has not moved on yet counts as showing the project's active scene.
            var current = _surfaceScene.TryGetValue(surface.Id, out var id) ? id : project.ActiveSceneId;
            var next = sequencer.Next(available, current, settings.Order);
            if (next is null) continue;

            _surfaceScene[surface.Id] = next.Id;
            watch.Restart();
            // ShowMedia returns false when the next scene gives the same file. The player is then
            // restarted so the video runs again from the start.
            if (!_document.ShowMedia(surface, next.Media[surface.Id]))
                player?.Restart(); // Samme fil igen – så videoen starter forfra i stedet for at stå
        }
    }

    private void OnIndependentClicked(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        bool independent = IndependentBox.IsChecked == true;
        // When switching back to joint mode, clearing _shownSceneId makes the next
        // OnDocumentChanged see a new scene id. Its restart branch then clears the per-surface
        // scenes and clocks and restarts all media.
        _document.SetSceneSettings(_document.Project.SceneSettings with { Independent = independent },
            independent ? "Vinduerne skifter hver for sig" : "Vinduerne skifter samlet");
        // Alle vinduerne kommer tilbage på samme scene
        if (!independent && _document.ActiveScene is { } active) { _shownSceneId = default; _document.ActivateScene(active); }
    }

    /// <summary>
    /// Laver en scene pr. gruppe af filer i den rækkefølge de ligger i
    /// mappen – den almindelige vej når et projekt skal fyldes med billeder.
    /// </summary>
    private void OnScenesFromFiles(object sender, RoutedEventArgs e)
    {
        // Files are shared out over the visible surfaces, one per surface in each scene, so
        // without a visible surface there is nothing to fill.
        int surfaces = _document.Project.Surfaces.Count(s => s.Visible);
        if (surfaces == 0)
        {
            SetStatus("Lav først dine surfaces. Filerne fordeles på de synlige surfaces, én fil pr. surface i hver scene.");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = MediaFilter,
            Multiselect = true,
            Title = "Vælg alle filerne til scenerne",
        };
        if (!ShowDialogWithScenesHeld(dialog)) return;

        // Filer hedder typisk Image01, Image02 – ren tekstsortering ville lægge Image10
        // foran Image2 og blande scenerne sammen
        var ordered = dialog.FileNames.OrderBy(f => Path.GetFileName(f), StringComparer.Create(
            System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.NumericOrdering)).ToList();
        var scenes = _document.AddScenesFromFiles(ordered);

        // With 10 files and 3 visible surfaces, 10 % 3 = 1, so the message adds that the last
        // scene has only 1 file.
        int left = ordered.Count % surfaces;
        SetStatus($"{scenes.Count} scener lavet af {ordered.Count} filer, {surfaces} pr. scene." +
                  (left > 0 ? $" Den sidste scene har kun {left}." : ""));
    }

    private void OnAddScene(object sender, RoutedEventArgs e)
    {
        // Scenen starter med de medier, der vises nu – og så kan hver
        // af medierne skiftes ud hver for sig under Egenskaber.
        var scene = _document.AddScene();
        // The scene's name comes from the document, which names it when AddScene creates it.
        SetStatus($"{scene.Name} er lavet med de medier, der vises nu. Skift medierne ud under Egenskaber.");
    }

    private void OnDeleteScene(object sender, RoutedEventArgs e)
    {
        if (_document.ActiveScene is { } scene)
            _document.RemoveScene(scene);
    }

    private void OnSceneListSelection(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || SceneList.SelectedItem is not SceneRow row) return;
        _document.ActivateScene(row.Scene);
    }

    private void OnPreviousScene(object sender, RoutedEventArgs e)
    {
        // Previous and Following step through the list in its stored order and ignore the shuffle
        // setting that automatic advance uses.
        var scene = SceneSequencer.Previous(_document.Project.Scenes, _document.Project.ActiveSceneId);
        if (scene is not null) _document.ActivateScene(scene);
    }

    private void OnNextScene(object sender, RoutedEventArgs e)
    {
        var scene = SceneSequencer.Following(_document.Project.Scenes, _document.Project.ActiveSceneId);
        if (scene is not null) _document.ActivateScene(scene);
    }

    private void OnSceneNameCommit(object sender, RoutedEventArgs e)
    {
        // Renames the active scene. A name that is empty after trimming is rejected and the box
        // shows the current name again.
        if (_updating || _document.ActiveScene is not { } scene) return;
        var name = SceneNameBox.Text.Trim();
        if (name.Length == 0) { SceneNameBox.Text = scene.Name; return; }
        _document.RenameScene(scene, name);
    }

    private void OnSceneSettingsChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of −1 appears while a combo has no selection and would not map to an enum
        // value.
        if (_updating || SceneOrderCombo.SelectedIndex < 0 || SceneAdvanceCombo.SelectedIndex < 0) return;
        _document.SetSceneSettings(_document.Project.SceneSettings with
        {
            Order = (SceneOrder)SceneOrderCombo.SelectedIndex,
            Advance = (SceneAdvance)SceneAdvanceCombo.SelectedIndex,
        }, "Sceneskift");
    }

    private void OnSceneSecondsCommit(object sender, RoutedEventArgs e)
    {
        // Same pattern as the fade box: unchanged text records no step, and the box is rewritten
        // with the stored value afterwards.
        if (_updating || SceneSecondsBox.Text == BoxText(_document.Project.SceneSettings.Seconds)) return;
        if (double.TryParse(SceneSecondsBox.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double seconds)
            && double.IsFinite(seconds))
        {
            _document.SetSceneSettings(_document.Project.SceneSettings with { Seconds = seconds }, "Sekunder pr. scene");
        }
        SetBoxText(SceneSecondsBox, _document.Project.SceneSettings.Seconds);
    }

    /// <summary>
    /// Shows which warp the surface uses and whether the mesh or the corners are being edited.
    /// </summary>
    private void RefreshWarpProperties(Surface surface)
    {
        var mesh = surface.Mesh;
        // Only square meshes map to a combo entry. An 8 × 8 mesh gives index 1 in MeshSizes and
        // entry 2. An 8 × 4 mesh gives −1, which leaves the combo without a selection. No mesh
        // selects entry 0.
        int matching = mesh is null ? -1 : Array.IndexOf(MeshSizes, mesh.Columns == mesh.Rows ? mesh.Columns : -1);
        WarpCombo.SelectedIndex = mesh is null ? 0 : matching >= 0 ? matching + 1 : -1;

        MeshPanel.Visibility = mesh is null ? Visibility.Collapsed : Visibility.Visible;
        EditMeshRadio.IsChecked = Editor.EditMesh;
        EditCornersRadio.IsChecked = !Editor.EditMesh;
        ResetMeshButton.IsEnabled = mesh is not null && !mesh.IsIdentity;
    }

    private void OnWarpSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface || WarpCombo.SelectedIndex < 0) return;

        // Entry 0 drops the mesh. Editing is switched back to corners before the change, so the
        // editor is not left editing a mesh that no longer exists.
        if (WarpCombo.SelectedIndex == 0)
        {
            Editor.EditMesh = false;
            _document.SetMesh(surface, null, "Skift til corner pin");
            return;
        }

        int size = MeshSizes[WarpCombo.SelectedIndex - 1];
        var current = surface.Mesh;
        // Picking the size the surface already has makes no edit, so refreshing the combo does not
        // add history steps.
        if (current is not null && current.Columns == size && current.Rows == size) return;

        // An existing mesh is resampled to the new size, keeping its shape. Otherwise the new mesh
        // starts flat.
        _document.SetMesh(surface, (current?.Resample(size, size) ?? MeshWarp.Identity(size, size)),
            $"Mesh {size} × {size}");
        Editor.EditMesh = true;
    }

    private void OnEditTargetChanged(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        Editor.EditMesh = EditMeshRadio.IsChecked == true;
    }

    private void OnResetMesh(object sender, RoutedEventArgs e)
    {
        // The grid is flattened at its current column and row count.
        if (Editor.Selected is { Mesh: { } mesh } surface)
            _document.SetMesh(surface, MeshWarp.Identity(mesh.Columns, mesh.Rows), "Ret gitteret ud");
    }

    private OutgoingLayer? OutgoingLayerFor(Surface surface)
    {
        // The outgoing layer exists only while the surface is fading from its previous media.
        var out_ = _playback.OutgoingFor(surface);
        if (out_ is null) return null;
        // Uden afspiller tegnes det udgående medie som stillbillede fra filen.
        return new OutgoingLayer(out_.Player is null ? out_.MediaPath : null, out_.Player, out_.Transition);
    }

    /// <summary>
    /// Shows the playback and level controls that apply to the surface's media.
    /// </summary>
    private void RefreshPlaybackProperties(Surface surface)
    {
        // Playback controls appear only for video. Brightness and contrast apply to any media but
        // not to the test pattern.
        bool video = PlaybackEngine.IsVideoFile(surface.MediaPath);
        PlaybackPanel.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
        LevelsPanel.Visibility = surface.MediaPath is null ? Visibility.Collapsed : Visibility.Visible;

        var playback = surface.Playback;
        SurfacePauseButton.Content = playback.Paused ? "Afspil" : "Pause";
        LoopBox.IsChecked = playback.Loop;
        SpeedSlider.Value = playback.Speed;
        SpeedText.Text = $"{playback.Speed:0.00} ×";
        SetBoxText(StartBox, playback.StartSeconds);

        BrightnessSlider.Value = surface.Brightness;
        ContrastSlider.Value = surface.Contrast;
        // Brightness 0.25 shows "+25 %", −0.1 shows "-10 %" and 0 shows "0 %". Contrast 1 shows
        // "100 %", and the reset button is enabled unless both are at 0 and 1.
        BrightnessText.Text = $"{surface.Brightness * 100:+0;-0;0} %";
        ContrastText.Text = $"{surface.Contrast * 100:0} %";
        ResetLevelsButton.IsEnabled = surface.Brightness != 0 || surface.Contrast != 1;

        if (video) RefreshPlaybackInfo(surface);
    }

    private void RefreshPlaybackInfo(Surface surface)
    {
        var player = _playback.PlayerFor(surface);
        // The patterns are tried top to bottom, so a failed or loading player reports that first,
        // and only a working player shows its size and position.
        PlaybackInfo.Text = player switch
        {
            { State: FrameSourceState.Failed } => "Kan ikke afspilles: " + player.Error,
            { State: FrameSourceState.Loading } => "Åbner videoen …",
            not null => $"{player.Width} × {player.Height}  ·  {player.Position:0.0} / {player.Duration:0.0} s  ·  " +
                        (player.IsHardwareAccelerated ? "dekodes af grafikkortet" : "dekodes af processoren") +
                        (player.HasEnded ? "  ·  slut" : ""),
            _ => surface.Visible ? "Videoen afspilles ikke." : "Surfacen er skjult, så videoen afspilles ikke.",
        };
    }

    /// <summary>
    /// One playback tick: measure the output rate, change scenes if due, advance the players, and
    /// redraw the preview if needed.
    /// </summary>
    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        MeasureOutputRate();
        AdvanceScenesIfDue();
        // When Tick returns true, a new snapshot goes to the output and the preview is marked for
        // a redraw.
        if (_playback.Tick())
        {
            _output.Scene = CurrentScene();
            _previewStale = true;
        }
        if (_playback.HasPlayers && Editor.Selected is { } surface && PlaybackEngine.IsVideoFile(surface.MediaPath))
            RefreshPlaybackInfo(surface);

        // Forhåndsvisningen tegnes igen, så længe noget bevæger sig eller overtones,
        // og én gang til, når det er stoppet.
        bool moving = _playback.IsAnythingMoving || _playback.HasTransitions;
        // While something moves, _previewStale stays true and the preview redraws every tick. On
        // the first still tick it is still true from before, which causes one last redraw, and
        // after that it becomes false.
        if (moving || _previewStale)
            RenderPreview();
        _previewStale = moving;
    }

    /// <summary>
    /// Hvor mange billeder i sekundet outputvinduet faktisk viser.
    /// </summary>
    private long _rateFrames;
    /// <summary>
    /// The rate is frames presented per second over the last measuring window. It is 0 whenever the
    /// output is not showing.
    /// </summary>
    private double _outputRate;

    private void MeasureOutputRate()
    {
        double elapsed = _rateWatch.Elapsed.TotalSeconds;
        // Measures about once a second. Calls in between return without touching the counters.
        if (elapsed < 1.0) return;

        long frames = _output.FramesPresented;
        // If the output presented 1000 frames before and 1062 after 1.03 s, the rate is 62 / 1.03
        // ≈ 60.2.
        _outputRate = _output.State == OutputState.Showing ? Math.Max(0, frames - _rateFrames) / elapsed : 0;
        _rateFrames = frames;
        _rateWatch.Restart();

        // Statuslinjen opdateres her, fordi UpdateOutputStatus kun kører, når outputtets tilstand skifter
        if (_output.State == OutputState.Showing)
            OutputStatus.Text = $"Output vises  ·  {_outputRate:0} billeder/s";
    }

    private void OnPauseAllToggled(object sender, RoutedEventArgs e)
    {
        bool paused = PauseAllToggle.IsChecked == true;
        // A global pause, kept outside the document, so it adds no history step and is not saved.
        _playback.Paused = paused;
        PauseAllIcon.Text = paused ? "\uE768" : "\uE769";
        PauseAllText.Text = paused ? "Afspil alt" : "Pause alt";
        SetStatus(paused ? "Alle videoer står stille." : "Videoerne kører.");
    }

    /// <summary>
    /// Restarts every player, and the flag makes sure the preview is redrawn even if nothing moves
    /// afterwards.
    /// </summary>
    private void OnRestartAll(object sender, RoutedEventArgs e)
    {
        _playback.RestartAll();
        _previewStale = true;
    }

    private void OnSurfacePause(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is not { } surface) return;
        // The step name is chosen from the state before the toggle, so pausing a playing video is
        // recorded as "Pause video".
        _document.SetPlayback(surface, surface.Playback with { Paused = !surface.Playback.Paused },
            surface.Playback.Paused ? "Afspil video" : "Pause video");
    }

    private void OnSurfaceRestart(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is not { } surface) return;
        // Restarts only the player, without a document edit, so nothing is added to history.
        _playback.PlayerFor(surface)?.Restart();
        _previewStale = true;
    }

    private void OnLoopClicked(object sender, RoutedEventArgs e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        _document.SetPlayback(surface, surface.Playback with { Loop = LoopBox.IsChecked == true }, "Gentag video");
    }

    private void OnStartCommit(object sender, RoutedEventArgs e)
    {
        // Unchanged text returns early. Otherwise a valid value is stored and RefreshProperties
        // rewrites the box either way.
        if (_updating || Editor.Selected is not { } surface || StartBox.Text == BoxText(surface.Playback.StartSeconds)) return;
        if (double.TryParse(StartBox.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double seconds)
            && double.IsFinite(seconds))
        {
            _document.SetPlayback(surface, surface.Playback with { StartSeconds = seconds }, "Startposition");
        }
        RefreshProperties();
    }

    private void OnSliderDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        if (Editor.Selected is not { } surface) return;
        // All three values are captured whatever slider is dragged. The completed handler uses
        // only the one that matches its sender.
        _sliderSurface = surface;
        _sliderBrightness = surface.Brightness;
        _sliderContrast = surface.Contrast;
        _sliderPlayback = surface.Playback;
    }

    private void OnSliderDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (_sliderSurface is not { } s) return;
        // Cleared before committing, so the change handlers that CommitDrag may cause go through
        // the normal path instead of the live-drag path.
        _sliderSurface = null;

        // Hele trækket gemmes som ét trin fra værdien før trækket til værdien nu.
        if (ReferenceEquals(sender, BrightnessSlider))
            _document.CommitDrag("Lysstyrke", v => s.Brightness = v, _sliderBrightness, s.Brightness);
        else if (ReferenceEquals(sender, ContrastSlider))
            _document.CommitDrag("Kontrast", v => s.Contrast = v, _sliderContrast, s.Contrast);
        else if (ReferenceEquals(sender, SpeedSlider))
            _document.CommitDrag("Hastighed", v => s.Playback = v, _sliderPlayback, s.Playback);
    }

    private void OnBrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        // During a drag on this surface the value is written directly and only a refresh is
        // signalled. Clicks and keyboard steps record one history step each.
        if (ReferenceEquals(_sliderSurface, surface))
        {
            surface.Brightness = e.NewValue;
            _document.NotifyChanged();
        }
        else
        {
            _document.SetBrightness(surface, e.NewValue);
        }
    }

    private void OnContrastChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        if (ReferenceEquals(_sliderSurface, surface))
        {
            surface.Contrast = e.NewValue;
            _document.NotifyChanged();
        }
        else
        {
            _document.SetContrast(surface, e.NewValue);
        }
    }

    private void OnSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || Editor.Selected is not { } surface) return;
        // The speed snaps to steps of 0.05. A raw value of 1.37 becomes round(27.4) / 20 = 1.35
        // before Normalized is applied.
        var playback = (surface.Playback with { Speed = Math.Round(e.NewValue * 20) / 20 }).Normalized();
        if (ReferenceEquals(_sliderSurface, surface))
        {
            surface.Playback = playback;
            _document.NotifyChanged();
        }
        else
        {
            _document.SetPlayback(surface, playback, "Hastighed");
        }
    }

    private void OnResetLevels(object sender, RoutedEventArgs e)
    {
        if (Editor.Selected is not { } surface) return;
        // Brightness and contrast are reset by two separate calls to the document.
        _document.SetBrightness(surface, 0);
        _document.SetContrast(surface, 1);
    }

    private MonitorTarget ProjectTarget()
    {
        var output = _document.Project.Output;
        // The target is rebuilt from the project's stored monitor fields on each call, so it
        // always follows the document.
        return new MonitorTarget(output.MonitorDeviceName, output.MonitorName, output.MonitorPath);
    }

    /// <summary>
    /// Lists the connected monitors and keeps the project's chosen monitor in the list even when it
    /// is unplugged.
    /// </summary>
    private void RefreshMonitors()
    {
        // Replacing ItemsSource can change the selection, and _updating keeps OnMonitorSelected
        // from treating that as a choice.
        _updating = true;
        try
        {
            var target = ProjectTarget();
            var monitors = Monitors.Enumerate();
            // Each choice carries its target, its label and the live monitor info. The extra entry
            // for an unplugged monitor has no info.
            var choices = monitors.Select(m => new MonitorChoice(MonitorTarget.From(m), m.Label, m)).ToList();

            // Projektet har en projektorskærm på – den er bare ikke plugget til lige nu.
            // Den beholdes i listen, så den kan vælges igen den dag den kommer på, i stedet for
            // at den falder over på hovedskærmen og projektoren pludselig viser hele programmet.
            if (!target.IsEmpty && Monitors.Resolve(monitors, target) is null)
                choices.Add(new MonitorChoice(target,
                    (string.IsNullOrEmpty(target.FriendlyName) ? $"Skærm {MonitorInfo.NumberOf(target.DeviceName)}" : target.FriendlyName) + " (ikke tilsluttet)",
                    null));

            MonitorCombo.ItemsSource = choices;
            SelectMonitorInCombo();
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Selects the project's monitor in the combo and takes the output size from it.
    /// </summary>
    private void SelectMonitorInCombo()
    {
        var target = ProjectTarget();
        var combo = MonitorCombo.ItemsSource as IEnumerable<MonitorChoice> ?? new List<MonitorChoice>();
        var infos = combo.Where(c => c.Info is not null).Select(c => c.Info!).ToList();
        var resolved = Monitors.Resolve(infos, target);
        // resolved comes from the infos taken from these same choices, so First always finds the
        // choice. Without a match, the unplugged entry with an equal target is used, and if there
        // is none the hint is shown.
        var choice = resolved is not null
            ? combo.First(c => ReferenceEquals(c.Info, resolved))
            : combo.FirstOrDefault(c => c.Info is null && c.Target == target);

        // Markeringen sættes uden at det opfattes som et brugervalg
        bool was = _updating;
        // The previous flag value is restored instead of false, because this also runs inside
        // RefreshUi and RefreshMonitors, which still need _updating to stay set.
        _updating = true;
        MonitorCombo.SelectedItem = choice;
        MonitorHint.Visibility = choice is null ? Visibility.Visible : Visibility.Collapsed;
        _updating = was;

        var info = choice?.Info;
        // Only a connected monitor changes the output size. An unplugged one keeps the last size,
        // so corner pixels stay the same.
        if (info is not null && (Editor.OutputPixels.Width != info.Width || Editor.OutputPixels.Height != info.Height))
            Editor.OutputPixels = new Size(info.Width, info.Height);

        OutputSizeText.Text = $"Output: {Editor.OutputPixels.Width:0} × {Editor.OutputPixels.Height:0} pixels";
        _output.Target = target;
    }

    /// <summary>
    /// The list is rebuilt each time the combo opens, so monitors plugged in since the last refresh
    /// appear.
    /// </summary>
    private void OnMonitorDropDownOpened(object? sender, EventArgs e) => RefreshMonitors();

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // The refresh is posted to the window's dispatcher, so the system event may be raised on
        // another thread.
        Dispatcher.BeginInvoke(() =>
        {
            RefreshMonitors();
            RefreshUi();
        });
    }

    private void OnMonitorSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || MonitorCombo.SelectedItem is not MonitorChoice choice) return;
        // Choosing a monitor changes the document, which records it, saves it with the project and
        // updates the output target through the refresh.
        _document.SetOutputMonitor(choice.Target.DeviceName, choice.Target.FriendlyName, choice.Target.DevicePath);
    }

    private bool _settingOutputToggle;

    private void OnToggleOutput(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked in UpdateOutputStatus would otherwise call ToggleOutput again.
        if (!_settingOutputToggle) ToggleOutput();
    }

    private void ToggleOutput()
    {
        // Any state but Stopped, including WaitingForMonitor, counts as running and is stopped.
        if (_output.State != OutputState.Stopped)
        {
            _output.Stop();
            UpdateOutputStatus();
            return;
        }

        // Outputtet kan kun startes på en valgt skærm. Er det hovedskærmen, dækker
        // outputtet også TaldeTra, så det skal bekræftes først.
        if (MonitorCombo.SelectedItem is not MonitorChoice { } choice)
        {
            SetStatus("Vælg først, hvilken skærm projektoren er på, under Outputskærm.");
            UpdateOutputStatus();
            return;
        }

        if (choice.Info is { IsPrimary: true } &&
            MessageBox.Show(this, "Du har valgt hovedskærmen som output. Outputtet fylder hele skærmen og dækker også TaldeTra.\n\nTryk F5 for at slukke outputtet igen.\n\nVil du fortsætte?",
                "TaldeTra", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            UpdateOutputStatus();
            return;
        }

        // The target and scene are set right before Start, so the output opens on the chosen
        // monitor with the current picture.
        _output.Target = choice.Target;
        _output.Scene = CurrentScene();
        _output.Start();
        UpdateOutputStatus();
    }

    /// <summary>
    /// A new snapshot of the project for the current moment. Media sources and fade-out layers are
    /// looked up per surface through the two methods passed in.
    /// </summary>
    private SceneSnapshot CurrentScene() => SceneSnapshot.From(
        _document.Project, _playback.SourceFor, OutgoingLayerFor);

    /// <summary>
    /// Sets the toggle, the indicator dot and the status text from the output's state.
    /// </summary>
    private void UpdateOutputStatus()
    {
        var state = _output.State;
        bool on = state != OutputState.Stopped;
        // The flag is raised only around the IsChecked assignment that fires the toggle's handler.
        _settingOutputToggle = true;
        OutputToggle.IsChecked = on;
        _settingOutputToggle = false;
        OutputToggleIcon.Text = on ? "\uE71A" : "\uE768";
        OutputToggleText.Text = on ? "Stop output" : "Start output";
        (OutputDot.Fill, OutputStatus.Text) = state switch
        {
            OutputState.Showing => ((System.Windows.Media.Brush)FindResource("VwGood"),
                _outputRate > 0 ? $"Output vises  ·  {_outputRate:0} billeder/s" : "Output vises"),
            OutputState.WaitingForMonitor => ((System.Windows.Media.Brush)FindResource("VwWarn"), "Venter på skærmen …"),
            _ => ((System.Windows.Media.Brush)FindResource("VwOff"), "Output slukket"),
        };
    }

    /// <summary>
    /// Window-wide shortcuts, checked before any control gets the key.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Mens du skriver i et felt, går Ctrl+Z/Ctrl+Y og piletasterne til feltet og ikke til surfacen.
        bool typing = Keyboard.FocusedElement is TextBox;

        // This first group works even while typing in a box, so saving, opening and F5 are always
        // available.
        switch (e.Key)
        {
            case Key.O when ctrl:
                OnOpen(this, e); e.Handled = true; break;
            // The Shift cases come first, because the first matching case wins and Ctrl+Shift+N
            // would otherwise start a new project.
            case Key.N when ctrl && shift:
                OnAddSurface(this, e); e.Handled = true; break;
            case Key.N when ctrl:
                OnNew(this, e); e.Handled = true; break;
            case Key.S when ctrl && shift:
                SaveAs(); e.Handled = true; break;
            case Key.S when ctrl:
                Save(); e.Handled = true; break;
            case Key.F5:
                ToggleOutput(); e.Handled = true; break;
        }

        // From here on, keys that a text box needs, such as letters, Delete, arrows, Ctrl+Z and
        // Ctrl+Y, are left to the box.
        if (typing) return;

        // An arrow moves the selection by 1, and by 10 with Shift. The step is passed to
        // Editor.Nudge.
        double step = shift ? 10 : 1;
        switch (e.Key)
        {
            case Key.Z when ctrl && shift: _document.History.Redo(); e.Handled = true; break;
            case Key.Z when ctrl: _document.History.Undo(); e.Handled = true; break;
            case Key.Y when ctrl: _document.History.Redo(); e.Handled = true; break;
            case Key.D0 when ctrl:
            case Key.NumPad0 when ctrl:
                Editor.ResetView(); e.Handled = true; break;
            // Flips the toggle button's checked state instead of setting _playback.Paused here.
            case Key.P when !ctrl: PauseAllToggle.IsChecked = !(PauseAllToggle.IsChecked == true); e.Handled = true; break;
            case Key.R when !ctrl: OnRestartAll(this, e); e.Handled = true; break;
            case Key.M when !ctrl && Editor.Selected?.Mesh is not null:
                Editor.EditMesh = !Editor.EditMesh; e.Handled = true; break;
            case Key.Delete:
                if (Editor.EditMaskIndex >= 0) Editor.DeleteMaskPoint();
                else OnDeleteSurface(this, e);
                e.Handled = true; break;
            case Key.G when !ctrl:
                OnToggleGrid(this, e); e.Handled = true; break;
            case Key.Escape:
                if (Editor.EditMaskIndex >= 0) Editor.EditMaskIndex = -1;
                else Editor.Select(null);
                e.Handled = true; break;
            case Key.PageUp when _document.Project.Scenes.Count > 1:
                OnPreviousScene(this, e); e.Handled = true; break;
            case Key.PageDown when _document.Project.Scenes.Count > 1:
                OnNextScene(this, e); e.Handled = true; break;
            // The case matches only when Nudge returns true. Otherwise the key is left unhandled
            // and keeps its normal meaning.
            case Key.Left when Editor.Nudge(-step, 0): e.Handled = true; break;
            case Key.Right when Editor.Nudge(step, 0): e.Handled = true; break;
            case Key.Up when Editor.Nudge(0, -step): e.Handled = true; break;
            case Key.Down when Editor.Nudge(0, step): e.Handled = true; break;
        }
    }

    /// <summary>
    /// Asks about unsaved changes and then stops and releases everything the window started.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancel, or a failed or cancelled save, keeps the window open with all timers still
        // running.
        if (!ConfirmDiscard())
        {
            e.Cancel = true;
            return;
        }
        // Timers are stopped before the output, renderer and playback are disposed, so no tick
        // runs against disposed objects.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _playbackTimer.Stop();
        _autosaveTimer.Stop();
        _healthTimer.Stop();
        _output.Dispose();
        _previewRenderer?.Dispose();
        _playback.Dispose();
    }
}
