/*
 * Hosts a WPF element that draws a project's surfaces inside a frame shaped like the output, and
 * lets the user select and reshape them with the mouse, the keyboard and file drops. Positions are
 * kept in normalized output coordinates from 0 to 1, and ToScreen and ToOutput convert them
 * through OutputRect, which zoom and pan move. A drag records the state it started from and
 * changes the selected surface directly on each mouse move, only notifying the document. It hands
 * the start and end states to the document when the button is released or capture is lost. Mask
 * editing takes precedence over mesh editing, and mesh editing over corner and side editing, both
 * in hit testing and in drawing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TaldeTra.Core.Editing;
using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;
using TaldeTra.Render;

namespace TaldeTra.App;

/// <summary>WPF host for the interactive 2D surface editor.</summary>
public sealed class EditorCanvas : FrameworkElement
{
    /// <summary>
    /// Drawn radius of an unselected corner handle; the selected corner is drawn at 8.5. Hit
    /// testing uses the wider HandleHitRadius, so a click a few pixels outside the dot still grabs
    /// it.
    /// </summary>
    private const double HandleRadius = 7.0;
    private const double HandleHitRadius = 12.0;
    /// <summary>
    /// Screen pixels kept free on each side of the output frame at zoom 1; OutputRect never lets
    /// the available area fall below 50 pixels per axis.
    /// </summary>
    private const double Margin_ = 48.0;
    /// <summary>
    /// The gesture in progress; None means no drag. OnMouseMove, OnMouseUp and OnLostMouseCapture
    /// all branch on it.
    /// </summary>
    private enum DragKind { None, Corner, Surface, Pan, MeshPoint, Edge, MaskPoint, MaskShape, Scale, Rotate }

    // Guide lines shown where a drag has snapped.
    private double? _guideX;
    /// <summary>
    /// Both guides are normalized 0 to 1 output positions, set through SetGuides during a snapped
    /// drag and cleared to null when the drag ends.
    /// </summary>
    private double? _guideY;

    /// <summary>
    /// Starts as a 1920 by 1080 frame until a caller sets another size.
    /// </summary>
    private Size _outputPixels = new(1920, 1080);

    /// <summary>
    /// The display output's pixel shape - shown as a frame and used by rotation.
    /// </summary>
    public Size OutputPixels
    {
        get => _outputPixels;
        set
        {
            // Ignored rather than thrown on a degenerate frame - a transient empty window size
            // while docking is re-measured on the next layout pass.
            if (value.Width < 1 || value.Height < 1) return;
            // Keeping both sides at least 1 keeps the width-to-height ratio used by OutputRect and
            // by rotation finite and non-zero.
            _outputPixels = value;
            InvalidateVisual();                  // the editing frame has changed shape
        }
    }

    /// <summary>Snap dragged corners to the frame and to the corners of other surfaces.</summary>
    public bool SnapEnabled { get; set; } = true;
    private const double MeshHandleHalf = 4.5;     // smaller than corner handles - many points
    /// <summary>
    /// Screen-pixel reach for grabbing mesh points and, in HitMaskPoint, mask points.
    /// </summary>
    private const double MeshHitRadius = 10.0;
    private const int CurveSteps = 6;              // polyline segments per surface grid line
    private const double EdgeHitDistance = 7.0;    // px from a side that still counts as a hit
    /// <summary>
    /// Snap reach in screen pixels; Snap divides it by the frame's on-screen size, so the reach
    /// stays 7 pixels at any zoom.
    /// </summary>
    private const double SnapPixels = 7.0;

    /// <summary>
    /// Null while no project is open; most handlers check it and then do nothing.
    /// </summary>
    private ProjectDocument? _document;
    /// <summary>
    /// Image stretched to fill the output frame behind the outlines.
    /// </summary>
    private ImageSource? _preview;
    /// <summary>
    /// Screen-pixel offset of the frame from its centered position, added by OutputRect after zoom.
    /// </summary>
    private Vector _pan;
    /// <summary>
    /// Multiplies the fitted frame width; the mouse wheel holds it between 0.25 and 32.
    /// </summary>
    private double _zoom = 1.0;
    private DragKind _drag = DragKind.None;
    /// <summary>
    /// Screen position where the current drag began; Constrained, scaling, rotating and the
    /// surface-move threshold all measure from it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Pan value when a pan drag began, so the pan follows the total mouse movement instead of
    /// accumulating per move.
    /// </summary>
    private Vector _panStart;
    /// <summary>
    /// Corners when a corner, side, surface, scale or rotate drag began. Each mouse move rebuilds
    /// the corners from this, and it is the before-state handed to CommitCornerDrag.
    /// </summary>
    private Quad _dragBefore;
    /// <summary>
    /// Cursor position at drag start in normalized output coordinates; move offsets are measured
    /// from it.
    /// </summary>
    private Vec2 _dragStartOutput;
    private MeshWarp? _meshBefore;              // mesh as it was when a point drag began
    private Vec2 _meshGrabOffset;               // keeps a grabbed mesh point under the cursor
    /// <summary>
    /// Backing field for EditMesh; MeshActive also needs a mesh on the selected surface and no
    /// active mask.
    /// </summary>
    private bool _editMesh;
    private int _editMaskIndex = -1;            // which mask shape gets edited - none by default
    private Mask[]? _masksBefore;               // masks as they were when a drag began
    /// <summary>
    /// Offset in output coordinates from the cursor to the grabbed mask point, added back on every
    /// move.
    /// </summary>
    private Vec2 _maskGrabOffset;

    /// <summary>
    /// Clips drawing to the control, so a zoomed or panned frame cannot paint outside it. It also
    /// accepts file drops for media and takes keyboard focus without the dashed focus rectangle, so
    /// OnKeyDown and OnKeyUp receive Shift presses.
    /// </summary>
    public EditorCanvas()
    {
        ClipToBounds = true;
        AllowDrop = true;
        Focusable = true;
        FocusVisualStyle = null;
    }

    /// <summary>Right-click on the canvas, with the surface under it (or none).</summary>
    public event Action<TaldeTra.Core.Model.Surface?, Point>? ContextRequested;

    /// <summary>
    /// Corner 0 to 3 being edited, or -1. The selection methods never leave it and SelectedEdge
    /// both set, because selecting one clears the other.
    /// </summary>
    public int SelectedCorner { get; private set; } = -1;

    /// <summary>
    /// Side i runs from corner i to corner (i + 1) mod 4, so side 3 joins the last corner back to
    /// the first.
    /// </summary>
    public int SelectedEdge { get; private set; } = -1;

    /// <summary>
    /// Index into the selected surface's mesh points, or -1; Refresh resets it when the mesh has
    /// fewer points.
    /// </summary>
    public int SelectedMeshPoint { get; private set; } = -1;

    /// <summary>
    /// Pulls a normalized point onto the nearest frame line or corner of another surface,
    /// separately on each axis. It reports through the out values which target line each axis
    /// snapped to, for drawing guides.
    /// </summary>
    private Vec2 Snap(Vec2 point, TaldeTra.Core.Model.Surface moving, out double? guideX, out double? guideY)
    {
        guideX = guideY = null;
        if (!SnapEnabled || _document is null) return point;
        var visible = OutputRect;

        // Equally close: the frame's edges and middle win over other surfaces.
        double stepX = SnapPixels / visible.Width, stepY = SnapPixels / visible.Height;
        // The best distances start at the reach, so only targets strictly closer than 7 screen
        // pixels count. Example: a frame 904 pixels wide gives a reach of about 0.0077, so an x of
        // 0.495 (0.005 from the middle) snaps to 0.5, while 0.49 (0.01 away) does not.
        double bestX = stepX, bestY = stepY, x = point.X, y = point.Y;
        double? foundX = null, foundY = null;

        // Each call tests one x target and one y target independently. Because the test is
        // strictly less-than, the first of equally close targets wins, which is why the frame
        // targets are tried first.
        void Try(double targetX, double targetY)
        {
            if (Math.Abs(point.X - targetX) < bestX) { bestX = Math.Abs(point.X - targetX); x = targetX; foundX = targetX; }
            if (Math.Abs(point.Y - targetY) < bestY) { bestY = Math.Abs(point.Y - targetY); y = targetY; foundY = targetY; }
        }

        // Frame targets on each axis are the left or top edge, the middle, and the right or bottom
        // edge, in that order.
        Try(0, 0); Try(0.5, 0.5); Try(1, 1);
        // The moving surface's own corners are skipped, since they move along with the drag.
        foreach (var other in _document.Project.Surfaces)
            if (!ReferenceEquals(other, moving))
                for (int i = 0; i < 4; i++) Try(other.Corners[i].X, other.Corners[i].Y);
        // A null guide means no target was close enough on that axis.
        guideX = foundX;
        guideY = foundY;
        return new Vec2(x, y);
    }

    /// <summary>
    /// Only stores the guide positions that OnRender draws; it does not request a redraw itself.
    /// </summary>
    private void SetGuides(double? x, double? y)
    {
        _guideX = x;
        _guideY = y;
    }

    /// <summary>The selected mask shape gets its own editing tools while true.</summary>
    private bool MaskActive => Selected is not null && _editMaskIndex >= 0 && _editMaskIndex < Selected.Masks.Length;

    /// <summary>Which polygon the editing tools act on, until a new surface is selected. -1 edits none.</summary>
    public int EditMaskIndex
    {
        get => _editMaskIndex;
        set
        {
            // With no selection the count is 0, so any value becomes -1.
            var count = Selected?.Masks.Length ?? 0;
            // Out-of-range values switch mask editing off instead of throwing.
            if (value < -1 || value >= count) value = -1;
            if (_editMaskIndex == value) return;
            _editMaskIndex = value;
            // Point indices belong to the previously edited polygon, so the point selection is
            // dropped.
            SelectedMaskPoint = -1;
            InvalidateVisual();
            SelectionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Null unless a mask is active; MaskActive has already checked the index bounds, so the index
    /// is used unguarded.
    /// </summary>
    private Mask? EditedMask => MaskActive ? Selected!.Masks[_editMaskIndex] : null;
    /// <summary>
    /// Returns a new array with one element replaced and leaves the passed array unchanged, so a
    /// before-state held in _masksBefore is not altered by later edits.
    /// </summary>
    private static Mask[] Replaced(Mask[] masks, int index, Mask mask)
    {
        var copy = (Mask[])masks.Clone();
        copy[index] = mask;
        return copy;
    }

    /// <summary>The polygon as drawn - bent along a mesh, so it matches what leaves the output.</summary>
    private List<Point> MaskScreenOutline(TaldeTra.Core.Model.Surface surface, Core.Geometry.Mask mask)
    {
        // Maps surface coordinates through the corners and the mesh to output coordinates.
        var warp = new SurfaceWarp(surface.Corners, surface.Mesh);
        var outline = mask.Outline(10);
        // A segment needs only its start point when the mask is Smooth or the surface has no mesh.
        // Otherwise each segment is split into CurveSteps pieces, so the drawn line follows the
        // bend. Example: a 4-point outline under a mesh yields 24 screen points, and without a
        // mesh 4.
        int steps = mask.Smooth || surface.Mesh is null ? 1 : CurveSteps;
        var points = new List<Point>(outline.Count * steps);
        for (int i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            // The modulo wraps the last point back to the first, closing the polygon.
            var b = outline[(i + 1) % outline.Count];
            for (int j = 0; j < steps; j++)
                points.Add(ToScreen(warp.Map(a + (b - a) * (j / (double)steps))));
        }
        return points;
    }

    /// <summary>
    /// Builds one closed, filled figure from the points and freezes it. It reads points[0], so the
    /// list must not be empty.
    /// </summary>
    private static StreamGeometry Polygon(List<Point> points)
    {
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            context.BeginFigure(points[0], isFilled: true, isClosed: true);
            for (int i = 1; i < points.Count; i++) context.LineTo(points[i], true, true);
        }
        path.Freeze();
        return path;
    }

    /// <summary>Index of a mask point under the cursor, or -1 - drawn where it sits on the surface.</summary>
    private int HitMaskPoint(Point p)
    {
        var mask = EditedMask;
        if (mask is null) return -1;
        // Points are compared where they are drawn, after corner and mesh mapping, not in surface
        // coordinates.
        var warp = new SurfaceWarp(Selected!.Corners, Selected.Mesh);
        int index = -1;
        // Keeps the nearest point within MeshHitRadius screen pixels; because of <=, a later point
        // at exactly the same distance wins.
        double best = MeshHitRadius;
        for (int i = 0; i < mask.Points.Length; i++)
        {
            double d = (ToScreen(warp.Map(mask.Points[i])) - p).Length;
            if (d <= best) { best = d; index = i; }
        }
        return index;
    }

    /// <summary>The polygon edge under the cursor, or -1 - along the drawn outline, bends and all.</summary>
    private int HitMaskEdge(Point p)
    {
        var mask = EditedMask;
        if (mask is null) return -1;
        var warp = new SurfaceWarp(Selected!.Corners, Selected.Mesh);
        int edge = -1;
        // Mask edges get a reach 2 pixels wider than surface sides: 9 pixels in all.
        double best = EdgeHitDistance + 2;
        for (int i = 0; i < mask.Points.Length; i++)
        {
            var a = ToScreen(warp.Map(mask.Points[i]));
            // Each edge is measured as the straight screen segment between its two mapped end
            // points.
            var d = ToScreen(warp.Map(mask.Points[(i + 1) % mask.Points.Length])) - a;
            var ap = p - a;
            // Projects the cursor onto the segment. t is the clamped position along it, 0 at a and
            // 1 at the far end, and a zero-length edge counts as the single point a. Example: a
            // segment from (0,0) to (10,0) and a cursor at (4,3) give t = 0.4 and a distance of 3.
            double t = d.LengthSquared < 1e-9 ? 0 : Math.Clamp((ap.X * d.X + ap.Y * d.Y) / d.LengthSquared, 0, 1);
            double distance = (p - (a + d * t)).Length;
            if (distance <= best) { best = distance; edge = i; }
        }
        return edge;
    }

    /// <summary>Dragging the drawn polygon moves it - easier than grabbing a single point.</summary>
    private bool HitMaskInside(Point p)
    {
        var mask = EditedMask;
        // Builds the same outline the renderer draws and uses WPF's fill test on it.
        return mask is not null && Polygon(MaskScreenOutline(Selected!, mask)).FillContains(p);
    }

    /// <summary>Remove the highlighted mask point - lines simply run straight across the gap.</summary>
    public bool DeleteMaskPoint()
    {
        // Returns false with no change when there is no document, no edited mask or no selected
        // point.
        if (_document is null || EditedMask is not { } mask || SelectedMaskPoint < 0) return false;
        var smaller = mask.WithoutPoint(SelectedMaskPoint);
        if (ReferenceEquals(smaller, mask)) return false;           // nothing was removed
        var surface = Selected!;                                    // captured before the history clears it
        SelectedMaskPoint = -1;
        // Hands the document the whole mask array with the edited entry replaced, plus a name for
        // the change.
        _document.SetMasks(surface, Replaced(surface.Masks, _editMaskIndex, smaller), "Slet maskepunkt");
        return true;
    }

    /// <summary>
    /// Finishes a mask drag whose masks were already changed live. It passes the document a setter,
    /// the array from drag start and the current array, then forgets the start state. It does
    /// nothing when no drag start was recorded.
    /// </summary>
    private void CommitMaskDrag(string name)
    {
        var surface = Selected;
        if (surface is null || _document is null || _masksBefore is null) return;
        _document.CommitDrag(name, v => surface.Masks = v, _masksBefore, surface.Masks);
        _masksBefore = null;
    }

    /// <summary>
    /// Index into the edited mask's points, or -1; Refresh clears it when the polygon has fewer
    /// points.
    /// </summary>
    public int SelectedMaskPoint { get; private set; } = -1;

    /// <summary>
    /// Raised by Select, SelectEdge, SelectMeshPoint and the EditMaskIndex and EditMesh setters
    /// when they change something. Changing the selected mask point alone does not raise it.
    /// </summary>
    public event Action? SelectionChanged;

    /// <summary>
    /// Clears the selection through Select(null), so no surface of the previous document stays
    /// selected.
    /// </summary>
    public ProjectDocument? Document
    {
        get => _document;
        set
        {
            _document = value;
            Select(null);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Changed only through Select, which keeps it null or a surface contained in the current
    /// document at that moment.
    /// </summary>
    public TaldeTra.Core.Model.Surface? Selected { get; private set; }

    /// <summary>Whole-surface toggle - while on, left drags move the mesh instead of the surface.</summary>
    public bool EditMesh
    {
        get => _editMesh;
        set
        {
            if (_editMesh == value) return;
            _editMesh = value;
            SelectedMeshPoint = -1;
            SelectedCorner = -1;                 // the mesh tools take over the mode
            InvalidateVisual();
            SelectionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Mesh tools need the toggle, a mesh on the selected surface and no active mask; mask editing
    /// wins when both apply.
    /// </summary>
    private bool MeshActive => _editMesh && Selected?.Mesh is not null && !MaskActive;

    public ImageSource? Preview
    {
        get => _preview;
        set { _preview = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Selects a surface and optionally one of its corners. The surface is kept only if the current
    /// document contains it, so a reference to a deleted surface clears the selection.
    /// </summary>
    public void Select(TaldeTra.Core.Model.Surface? surface, int corner = -1)
    {
        if (surface is not null && _document?.Project.Surfaces.Contains(surface) != true)
            surface = null;     // selection survives redo and drops with deletion
        if (surface is null) corner = -1;
        // Nothing changes, and no event is raised, when the same surface and corner are requested
        // and no side is selected; otherwise the side selection is cleared.
        if (ReferenceEquals(Selected, surface) && SelectedCorner == corner && SelectedEdge < 0) return;
        // Mesh points, mask points and the edited mask belong to one surface, so they reset only
        // when the surface itself changes.
        if (!ReferenceEquals(Selected, surface))
        {
            SelectedMeshPoint = -1;
            SelectedMaskPoint = -1;
            _editMaskIndex = -1;
        }
        Selected = surface;
        SelectedCorner = corner;
        SelectedEdge = -1;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Brings selection indices back in range after the project changed outside this control, then
    /// redraws. It raises SelectionChanged only when it drops the selected surface through Select.
    /// </summary>
    public void Refresh()
    {
        if (Selected is not null && _document?.Project.Surfaces.Contains(Selected) != true)
            Select(null);

        // The mesh may be gone or smaller; a missing mesh counts as 0 points, so any index resets.
        if (SelectedMeshPoint >= (Selected?.Mesh?.Points.Length ?? 0)) SelectedMeshPoint = -1;
        if (_editMaskIndex >= (Selected?.Masks.Length ?? 0)) { _editMaskIndex = -1; SelectedMaskPoint = -1; }
        // Checked after the mask index, so a cleared mask index also clears the point.
        if (SelectedMaskPoint >= (EditedMask?.Points.Length ?? 0)) SelectedMaskPoint = -1;
        InvalidateVisual();
    }

    /// <summary>
    /// Selects a side of the current surface and clears the corner; it returns early when that side
    /// is already the only thing selected.
    /// </summary>
    private void SelectEdge(int edge)
    {
        if (SelectedEdge == edge && SelectedCorner < 0) return;
        SelectedEdge = edge;
        SelectedCorner = -1;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Returns the side nearest the screen point within EdgeHitDistance pixels, or -1, using the
    /// same segment projection as HitMaskEdge.
    /// </summary>
    private int HitEdge(TaldeTra.Core.Model.Surface surface, Point p)
    {
        int best = -1;
        double bestDistance = EdgeHitDistance;
        for (int i = 0; i < 4; i++)
        {
            var a = ToScreen(surface.Corners[i]);
            var d = ToScreen(surface.Corners[(i + 1) % 4]) - a;
            var ap = p - a;
            double t = d.LengthSquared < 1e-9 ? 0 : Math.Clamp((ap.X * d.X + ap.Y * d.Y) / d.LengthSquared, 0, 1);
            double distance = (p - (a + d * t)).Length;
            if (distance <= bestDistance) { bestDistance = distance; best = i; }
        }
        return best;
    }

    /// <summary>Cursor for a grabbed side, by the side's direction on screen.</summary>
    private Cursor EdgeCursor(TaldeTra.Core.Model.Surface surface, int edge)
    {
        var d = ToScreen(surface.Corners[(edge + 1) % 4]) - ToScreen(surface.Corners[edge]);
        // A side that runs mostly vertically on screen gets a left-right cursor, and a mostly
        // horizontal one gets an up-down cursor. Example: a side from (100,50) to (110,300) has
        // |dx| 10 < |dy| 250, so it gets SizeWE.
        return Math.Abs(d.X) < Math.Abs(d.Y) ? Cursors.SizeWE : Cursors.SizeNS;
    }

    /// <summary>
    /// Changes only the mesh point; the corner and surface selection stay as they are.
    /// </summary>
    private void SelectMeshPoint(int index)
    {
        if (SelectedMeshPoint == index) return;
        SelectedMeshPoint = index;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Returns to zoom 1 with the frame centered in the control.
    /// </summary>
    public void ResetView()
    {
        _zoom = 1.0;
        _pan = new Vector(0, 0);
        InvalidateVisual();
    }

    /// <summary>Arrow keys nudge the selection, measured in output pixels.</summary>
    public bool Nudge(double dxPixels, double dyPixels)
    {
        // Returns true only when an edit was sent to the document. It returns false when nothing
        // is selected or the moved point cannot be mapped back.
        if (_document is null || Selected is null) return false;
        // Converts output pixels to normalized units per axis. Example: one pixel right on a
        // 1920-wide output adds 1/1920, about 0.00052, to x.
        var delta = new Vec2(dxPixels / OutputPixels.Width, dyPixels / OutputPixels.Height);

        // Same precedence as the mouse: mask point first, then mesh point, then side, corner or
        // whole surface.
        if (MaskActive)
        {
            if (SelectedMaskPoint < 0 || EditedMask is not { } mask) return false;
            var warp = new SurfaceWarp(Selected.Corners, Selected.Mesh);
            var source = mask.Points[SelectedMaskPoint];
            // The point is moved where it appears on the output, then mapped back to surface space
            // with the search starting at its old position. If nothing maps there, nothing
            // changes.
            if (!warp.TryUnmap(warp.Map(source) + delta, source, out var moved)) return false;
            _document.SetMasks(Selected, Replaced(Selected.Masks, _editMaskIndex, mask.WithPoint(SelectedMaskPoint, moved)), "Flyt maskepunkt");
            return true;
        }

        if (MeshActive)
        {
            if (SelectedMeshPoint < 0 || Selected.Mesh is not { } mesh) return false;
            // Mesh points are placed through the corner mapping alone, without the mesh, so only
            // that mapping is inverted here.
            var map = SurfaceMapping.For(Selected.Corners);
            if (!map.TryUnmap(map.Map(mesh.Points[SelectedMeshPoint]) + delta, out var moved)) return false;
            _document.SetMesh(Selected, mesh.WithPoint(SelectedMeshPoint, moved), "Flyt mesh-punkt");
            return true;
        }

        var corners = Selected.Corners;
        // A selected side moves both of its corners by the same offset; it is checked before the
        // corner.
        if (SelectedEdge >= 0)
        {
            int a = SelectedEdge, b = (SelectedEdge + 1) % 4;
            _document.SetCorners(Selected, corners.WithCorner(a, corners[a] + delta).WithCorner(b, corners[b] + delta), "Flyt side");
        }
        else if (SelectedCorner >= 0)
            _document.SetCorners(Selected, corners.WithCorner(SelectedCorner, corners[SelectedCorner] + delta), "Flyt hjørne");
        else
            _document.SetCorners(Selected, corners.Translate(delta), "Flyt surface");
        return true;
    }

    // ---- View transform: output pixel-shaped rectangle inside the control. ----

    private Rect OutputRect
    {
        // Fits the output's aspect ratio into the control minus the margins, multiplies by zoom,
        // centers it and shifts it by pan. Example: a 1000 by 700 control and a 1920 by 1080
        // output allow at most 904 by 604. 604 times 1.778 is about 1074, so the width is 904 and
        // the height about 508.5. At zoom 1 with no pan, the frame sits at x 48 and y about 95.75.
        get
        {
            double outputAspect = _outputPixels.Width / _outputPixels.Height;
            double maxWidth = Math.Max(ActualWidth - Margin_ * 2, 50);
            double maxHeight = Math.Max(ActualHeight - Margin_ * 2, 50);
            double width = Math.Min(maxWidth, maxHeight * outputAspect) * _zoom;
            double height = width / outputAspect;
            return new Rect(
                (ActualWidth - width) / 2 + _pan.X,
                (ActualHeight - height) / 2 + _pan.Y,
                width, height);
        }
    }

    /// <summary>
    /// Maps normalized output coordinates to control pixels: 0 is the frame's left or top edge and
    /// 1 its right or bottom edge, so values outside 0 to 1 land outside the frame.
    /// </summary>
    private Point ToScreen(Vec2 p)
    {
        var r = OutputRect;
        return new Point(r.X + p.X * r.Width, r.Y + p.Y * r.Height);
    }

    /// <summary>
    /// Inverse of ToScreen. Both recompute OutputRect, so a result holds only for the zoom, pan and
    /// size at the time of the call.
    /// </summary>
    private Vec2 ToOutput(Point p)
    {
        var r = OutputRect;
        return new Vec2((p.X - r.X) / r.Width, (p.Y - r.Y) / r.Height);
    }

    // ---- Rendering ----

    private static readonly Brush Background = Frozen(new SolidColorBrush(Color.FromRgb(11, 15, 23)));
    private static readonly Brush OutputFill = Brushes.Black;
    private static readonly Pen OutputBorder = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(58, 74, 102)), 1));
    private static readonly Brush HandleFill = Frozen(new SolidColorBrush(Color.FromRgb(61, 139, 255)));
    private static readonly Pen HandleStroke = Frozen(new Pen(Brushes.White, 1.5));
    private static readonly Pen SelectedOutline = Frozen(new Pen(Brushes.White, 2));
    private static readonly Brush LabelBack = Frozen(new SolidColorBrush(Color.FromArgb(200, 16, 20, 28)));
    private static readonly Typeface LabelFont = new("Segoe UI");
    /// <summary>
    /// The mesh grid uses the bright pen while mesh editing is on, and the faint one otherwise.
    /// </summary>
    private static readonly Pen MeshLine = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(208, 255, 255, 255)), 1));
    private static readonly Pen MeshLineDim = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), 1));
    private static readonly Brush MeshHandleFill = Frozen(new SolidColorBrush(Color.FromRgb(255, 176, 48)));
    private static readonly Pen MaskLine = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(255, 92, 138)), 1.75));
    /// <summary>
    /// Masks that are not being edited are drawn with this thinner dashed pen and no fill.
    /// </summary>
    private static readonly Pen MaskLineDim = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(144, 255, 92, 138)), 1) { DashStyle = DashStyles.Dash });
    private static readonly Brush MaskFill = Frozen(new SolidColorBrush(Color.FromArgb(56, 255, 92, 138)));
    private static readonly Brush MaskHandleFill = Frozen(new SolidColorBrush(Color.FromRgb(255, 92, 138)));

    /// <summary>The selected side's highlight.</summary>
    private static readonly Pen SelectedEdgePen = Frozen(new Pen(Brushes.White, 4));
    private static readonly Pen GuidePen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(60, 203, 127)), 1) { DashStyle = DashStyles.Dash });

    /// <summary>
    /// Draws in layers: the background, the black frame with the preview over it, the frame border,
    /// the snap guides, and each surface outline with its label. Then, for the selected surface
    /// only, it draws its masks and the handles of whichever mode is active. Later drawing lies on
    /// top, so handles are never covered by outlines.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var rect = OutputRect;
        dc.DrawRectangle(OutputFill, null, rect);
        // The preview is stretched to the frame rectangle, whatever its own aspect ratio.
        if (_preview is not null) dc.DrawImage(_preview, rect);
        dc.DrawRectangle(null, OutputBorder, rect);

        // Guides span the whole control, not only the frame, so they stay visible when the frame
        // is zoomed in.
        if (_guideX is double gx)
        {
            double x = rect.X + gx * rect.Width;
            dc.DrawLine(GuidePen, new Point(x, 0), new Point(x, ActualHeight));
        }
        if (_guideY is double gy)
        {
            double y = rect.Y + gy * rect.Height;
            dc.DrawLine(GuidePen, new Point(0, y), new Point(ActualWidth, y));
        }

        if (_document is null) return;

        // Pixels per dip lets FormattedText size the labels for the monitor's scaling.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var surfaces = _document.Project.Surfaces;

        for (int i = 0; i < surfaces.Count; i++)
        {
            var surface = surfaces[i];
            bool selected = ReferenceEquals(surface, Selected);
            // Colors are looked up by the 1-based surface number, the same number the label shows;
            // the 0 to 1 components are scaled to bytes.
            var hue = SurfaceColors.For(i + 1);
            var color = Color.FromRgb(
                (byte)(hue.X * 255), (byte)(hue.Y * 255), (byte)(hue.Z * 255));

            var geometry = Outline(surface);
            var pen = new Pen(new SolidColorBrush(color), selected ? 1.5 : 1.25);
            // Hidden surfaces still get an outline, dashed, so they can still be found and edited.
            if (!surface.Visible) pen.DashStyle = DashStyles.Dash;
            // The wider white pen is drawn first, so it shows as a halo around the colored outline
            // of the selected surface.
            if (selected) dc.DrawGeometry(null, SelectedOutline, geometry);
            dc.DrawGeometry(null, pen, geometry);

            // The label sits just above the surface's top-left corner, wherever that corner has
            // been moved.
            DrawLabel(dc, $"{i + 1}  {surface.Name}{(surface.Visible ? "" : "  (skjult)")}", ToScreen(surface.Corners.TopLeft), color, dpi);
        }

        if (Selected is null) return;

        // The selected surface's masks.
        for (int i = 0; i < Selected.Masks.Length; i++)
        {
            var mask = Selected.Masks[i];
            // Masks that fail IsValid are skipped entirely.
            if (!mask.IsValid) continue;
            bool edited = MaskActive && i == _editMaskIndex;
            var geometry = Polygon(MaskScreenOutline(Selected, mask));
            // Only the mask being edited is filled and drawn solid; the others stay dashed
            // outlines.
            dc.DrawGeometry(edited ? MaskFill : null, edited ? MaskLine : MaskLineDim, geometry);
        }

        if (EditedMask is { } selectedMask)
        {
            var warp = new SurfaceWarp(Selected.Corners, Selected.Mesh);
            for (int i = 0; i < selectedMask.Points.Length; i++)
            {
                var p = ToScreen(warp.Map(selectedMask.Points[i]));
                bool hot = i == SelectedMaskPoint;
                double size = hot ? 7 : 5.5;
                dc.DrawEllipse(hot ? Brushes.White : MaskHandleFill, HandleStroke, p, size, size);
            }
            return;   // handles are mask points, not corners
        }
        else if (Selected.Mesh is { } mesh)
        {
            // Grid lines are mapped through the corners after the mesh is evaluated, as in
            // Outline.
            var map = SurfaceMapping.For(Selected.Corners);
            var pen = EditMesh ? MeshLine : MeshLineDim;

            // Each of the Rows + 1 horizontal lines is sampled in Columns times CurveSteps
            // segments, and likewise for the vertical lines. Example: a mesh of 3 columns and 2
            // rows draws 3 horizontal lines of 18 segments and 4 vertical lines of 12.
            for (int r = 0; r <= mesh.Rows; r++)
                dc.DrawGeometry(null, pen, Curve(map, mesh, mesh.Columns * CurveSteps,
                    k => (k / (double)(mesh.Columns * CurveSteps), r / (double)mesh.Rows)));

            for (int c = 0; c <= mesh.Columns; c++)
                dc.DrawGeometry(null, pen, Curve(map, mesh, mesh.Rows * CurveSteps,
                    k => (c / (double)mesh.Columns, k / (double)(mesh.Rows * CurveSteps))));

            // With the mesh tools on, mesh point handles replace the corner handles. Otherwise the
            // grid is only a guide, and the side highlight and corner handles follow.
            if (EditMesh)
            {
                for (int i = 0; i < mesh.Points.Length; i++)
                {
                    var p = ToScreen(map.Map(mesh.Points[i]));
                    bool hot = i == SelectedMeshPoint;
                    double size = hot ? 6 : MeshHandleHalf;
                    dc.DrawRectangle(hot ? Brushes.White : MeshHandleFill, HandleStroke,
                        new Rect(p.X - size, p.Y - size, size * 2, size * 2));
                }
                return;   // handles are mesh points, not corners
            }
        }

        // The side highlight is drawn before the corner dots, so the dots sit on top of it.
        if (SelectedEdge >= 0)
        {
            var c = Selected.Corners;
            dc.DrawLine(SelectedEdgePen, ToScreen(c[SelectedEdge]), ToScreen(c[(SelectedEdge + 1) % 4]));
        }

        // The selected corner is drawn larger and white; the others use the handle color.
        for (int i = 0; i < 4; i++)
        {
            var p = ToScreen(Selected.Corners[i]);
            bool hot = i == SelectedCorner;
            double size = hot ? 8.5 : HandleRadius;
            dc.DrawEllipse(hot ? Brushes.White : HandleFill, HandleStroke, p, size, size);
        }
    }

    /// <summary>The surface outline, bent along its mesh when it has one.</summary>
    private StreamGeometry Outline(TaldeTra.Core.Model.Surface s)
    {
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            // A missing or identity mesh gives the straight four-corner outline.
            if (s.Mesh is not { IsIdentity: false })
            {
                context.BeginFigure(ToScreen(s.Corners[0]), false, true);
                for (int i = 1; i < 4; i++) context.LineTo(ToScreen(s.Corners[i]), true, false);
            }
            else
            {
                // Follow the bent edges in CurveSteps segments per mesh cell.
                var mapping = SurfaceMapping.For(s.Corners);
                var mesh = s.Mesh;

                // Evaluates the mesh at a unit-square position and maps the result through the
                // corners onto the screen.
                Point At(double at, double dc) => ToScreen(mapping.Map(mesh.Evaluate(at, dc)));

                // Each side is sampled CurveSteps times per mesh cell along it. Example: 4 columns
                // give 24 segments along the top and bottom.
                int columns = mesh.Columns * CurveSteps;
                int rows = mesh.Rows * CurveSteps;

                // The figure walks the top left to right, the right side down, the bottom right to
                // left and the left side up. The last loop stops at 1 because the closed figure
                // returns to (0, 0) by itself.
                context.BeginFigure(At(0, 0), false, true);
                for (int c = 1; c <= columns; c++) context.LineTo(At(c / (double)columns, 0), true, isSmoothJoin: true);
                for (int r = 1; r <= rows; r++) context.LineTo(At(1, r / (double)rows), true, isSmoothJoin: true);
                for (int c = columns - 1; c >= 0; c--) context.LineTo(At(c / (double)columns, 1), true, isSmoothJoin: true);
                for (int r = rows - 1; r >= 1; r--) context.LineTo(At(0, r / (double)rows), true, isSmoothJoin: true);
            }
        }
        path.Freeze();
        return path;
    }

    /// <summary>
    /// Builds an open polyline of steps + 1 points. The callback gives each sample's mesh position,
    /// which is evaluated through the mesh and then mapped through the corners.
    /// </summary>
    private StreamGeometry Curve(
        SurfaceMapping mapping, MeshWarp mesh, int steps,
        Func<int, (double at, double across)> at)
    {
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            for (int i = 0; i <= steps; i++)
            {
                var (along, across) = at(i);
                var p = ToScreen(mapping.Map(mesh.Evaluate(along, across)));
                if (i == 0) context.BeginFigure(p, false, false);
                else context.LineTo(p, true, isSmoothJoin: true);
            }
        }
        path.Freeze();
        return path;
    }

    /// <summary>
    /// Draws the text on a rounded dark box whose bottom sits 4 pixels above the anchor. The box is
    /// text height + 4 tall and starts text height + 8 above the anchor, with 6 pixels of padding
    /// left and right and 2 on top.
    /// </summary>
    private static void DrawLabel(DrawingContext dc, string text, Point anchor, Color color, double dpi)
    {
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, LabelFont, 11.5, new SolidColorBrush(color), dpi);
        var box = new Rect(anchor.X, anchor.Y - formatted.Height - 8, formatted.Width + 12, formatted.Height + 4);
        dc.DrawRoundedRectangle(LabelBack, null, box, 3, 3);
        dc.DrawText(formatted, new Point(box.X + 6, box.Y + 2));
    }

    // ---- Interaction ----

    private int HitCorner(TaldeTra.Core.Model.Surface surface, Point p)
    {
        // Keeps the nearest corner within HandleHitRadius screen pixels; because of <=, a later
        // corner at an equal distance wins.
        int best = -1;
        double bestDistance = HandleHitRadius;
        for (int i = 0; i < 4; i++)
        {
            double d = (ToScreen(surface.Corners[i]) - p).Length;
            if (d <= bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Tests the point against each surface's corner quad in output coordinates, from the last
    /// surface to the first, so the latest in the list wins where surfaces overlap.
    /// </summary>
    private TaldeTra.Core.Model.Surface? HitSurface(Point p)
    {
        if (_document is null) return null;
        var o = ToOutput(p);
        // Topmost = last added.
        var surfaces = _document.Project.Surfaces;
        for (int i = surfaces.Count - 1; i >= 0; i--)
        {
            if (surfaces[i].Corners.Contains(o)) return surfaces[i];
        }
        return null;
    }

    /// <summary>
    /// Decides what a button press starts, in a fixed order: pan, context menu, mask point or
    /// shape, mesh point, corner or side of the selection, then the surface under the cursor. Each
    /// branch that claims the press returns, so later branches never see it.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Takes keyboard focus, so the Shift handling in OnKeyDown and OnKeyUp works during the
        // drag that may follow.
        Focus();
        var p = e.GetPosition(this);

        // The middle button, or the left button while Space is held, pans whatever is under the
        // cursor.
        bool panning = e.ChangedButton == MouseButton.Middle
            || (e.ChangedButton == MouseButton.Left && Keyboard.IsKeyDown(Key.Space));
        if (panning)
        {
            _drag = DragKind.Pan;
            _dragStart = p;
            _panStart = _pan;
            CaptureMouse();
            Cursor = Cursors.ScrollAll;
            e.Handled = true;
            return;
        }

        // A right click selects the surface under it, if any, and keeps the current selection on
        // empty canvas. It raises ContextRequested in both cases.
        if (e.ChangedButton == MouseButton.Right && _document is not null)
        {
            var under = HitSurface(p);
            if (under is not null) Select(under);
            ContextRequested?.Invoke(under, p);
            e.Handled = true;
            return;
        }

        if (e.ChangedButton != MouseButton.Left || _document is null) return;

        if (MaskActive && EditedMask is { } editingMask)
        {
            var mapping = new SurfaceWarp(Selected!.Corners, Selected.Mesh);
            int maskIndex = HitMaskPoint(p);
            // A double click that misses every point but lands on a polygon edge inserts a new
            // point there, after the edge's first point.
            if (maskIndex < 0 && e.ClickCount == 2)
            {
                int edge = HitMaskEdge(p);
                // The cursor position is mapped back to surface space, starting from the edge's
                // first point. If that fails, the click falls through to the other tests.
                if (edge >= 0 && mapping.TryUnmap(ToOutput(p), editingMask.Points[edge], out var midpoint))
                {
                    _document.SetMasks(Selected!, Replaced(Selected!.Masks, _editMaskIndex, editingMask.WithPointInserted(edge + 1, midpoint)), "Nyt maskepunkt");
                    // The new point sits at index edge + 1, which becomes the selected point.
                    SelectedMaskPoint = edge + 1;
                    InvalidateVisual();
                    return;
                }
            }
            if (maskIndex >= 0)
            {
                SelectedMaskPoint = maskIndex;
                InvalidateVisual();
                _drag = DragKind.MaskPoint;
                _dragStart = p;
                // The whole mask array is kept as the before-state; each move then writes a fresh
                // copy with only the edited entry replaced.
                _masksBefore = Selected!.Masks;
                // Remember the cursor's offset from the polygon so the point doesn't jump
                // under it when the drag starts.
                _maskGrabOffset = mapping.Map(editingMask.Points[maskIndex]) - ToOutput(p);
                CaptureMouse();
                return;
            }
            // Clicking inside the polygon and dragging moves the whole shape.
            if (HitMaskInside(p))
            {
                SelectedMaskPoint = -1;
                InvalidateVisual();
                _drag = DragKind.MaskShape;
                _dragStart = p;
                // A shape drag measures from this output position rather than from a grab offset.
                _dragStartOutput = ToOutput(p);
                _masksBefore = Selected!.Masks;
                CaptureMouse();
                return;
            }
        }

        // Mesh points are grabbed only in mesh mode. A miss falls through, but corners and sides
        // are not tested, since that test requires mesh mode to be off.
        if (MeshActive)
        {
            int meshIndex = HitMeshPoint(Selected!, p);
            if (meshIndex >= 0)
            {
                var map = SurfaceMapping.For(Selected!.Corners);
                SelectMeshPoint(meshIndex);
                _drag = DragKind.MeshPoint;
                _dragStart = p;
                _meshBefore = Selected!.Mesh;
                // The grab offset keeps the point at its distance from the cursor instead of
                // letting it jump onto the cursor.
                _meshGrabOffset = map.Map(Selected.Mesh!.Points[meshIndex]) - ToOutput(p);
                CaptureMouse();
                return;
            }
        }

        if (Selected is not null && !MeshActive && !MaskActive)
        {
            int corner = HitCorner(Selected, p);
            if (corner >= 0)
            {
                // Selecting the corner first clears any selected side and raises SelectionChanged
                // before the drag begins.
                Select(Selected, corner);
                // Ctrl turns a corner grab into scaling and Alt into rotating, both about the
                // surface's center. Ctrl is checked first, so Ctrl and Alt together scale.
                var kind = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? DragKind.Scale
                         : Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? DragKind.Rotate
                         : DragKind.Corner;
                BeginDrag(kind, p);
                return;
            }

            // Sides are tested only after corners, so near a corner the corner wins.
            int edge = HitEdge(Selected, p);
            if (edge >= 0)
            {
                SelectEdge(edge);
                BeginDrag(DragKind.Edge, p);
                return;
            }
        }

        // A press that nothing above claimed selects the surface under the cursor, or clears the
        // selection on empty canvas; only a hit starts a move.
        var hit = HitSurface(p);
        Select(hit);
        if (hit is not null) BeginDrag(DragKind.Surface, p);
    }

    /// <summary>
    /// Records the drag kind, the start in screen and output coordinates and the selected corners,
    /// then captures the mouse so moves and the release arrive even outside the control. A surface
    /// must be selected.
    /// </summary>
    private void BeginDrag(DragKind kind, Point p)
    {
        _drag = kind;
        _dragStart = p;
        _dragStartOutput = ToOutput(p);
        _dragBefore = Selected!.Corners;
        CaptureMouse();
    }

    /// <summary>Holding Shift locks a drag to the axis it started on - horizontal or vertical.</summary>
    private Point Constrained(Point p)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return p;
        var d = p - _dragStart;
        // The axis with the larger movement so far wins, and the other coordinate is pinned to the
        // drag start. Example: a move from (100,100) to (130,110) becomes (130,100).
        return Math.Abs(d.X) >= Math.Abs(d.Y) ? new Point(p.X, _dragStart.Y) : new Point(_dragStart.X, p.Y);
    }

    /// <summary>
    /// During a drag, most cases rebuild the edited value from the drag-start state and the total
    /// cursor offset, write it straight to the surface and notify the document; recording is left
    /// to OnMouseUp. With no drag, or when a case's checks fail, the method only updates the cursor
    /// shape.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // Drags that move points or surfaces can be held to one axis.
        if (_drag is DragKind.Corner or DragKind.Surface or DragKind.MeshPoint or DragKind.Edge or DragKind.MaskPoint or DragKind.MaskShape)
            p = Constrained(p);
        switch (_drag)
        {
            case DragKind.Pan:
                // The pan follows the total screen movement since the press.
                _pan = _panStart + (p - _dragStart);
                InvalidateVisual();
                return;

            case DragKind.Corner:
            {
                if (Selected is null || _document is null) break;
                // Offset in output coordinates since the press, added to the corner's start
                // position before snapping.
                var delta = ToOutput(p) - _dragStartOutput;
                var moved = Snap(_dragBefore[SelectedCorner] + delta, Selected,
                    out double? gx, out double? gy);
                SetGuides(gx, gy);
                Selected.Corners = _dragBefore.WithCorner(SelectedCorner, moved);
                _document.NotifyChanged();
                return;
            }

            case DragKind.Scale:
                if (Selected is null || _document is null) break;
                // The scale factor is the ratio of the cursor's current to initial screen distance
                // from the start center. Example: 100 pixels at the press and 150 now give 1.5;
                // the factor is held between 0.02 and 50.
                var pivot = ToScreen(_dragBefore.Center);
                double startDistance = (_dragStart - pivot).Length;
                // A press within a pixel of the center leaves no usable distance to divide by, so
                // the move is ignored.
                if (startDistance < 1) return;
                Selected.Corners = _dragBefore.Scaled(_dragBefore.Center,
                    Math.Clamp((p - pivot).Length / startDistance, 0.02, 50));
                _document.NotifyChanged();
                return;

            case DragKind.Rotate:
                if (Selected is null || _document is null) break;
                var center = ToScreen(_dragBefore.Center);
                var before = _dragStart - center;
                var now = p - center;
                // Angles are not usable right next to the center, so moves within a pixel of it
                // are ignored.
                if (before.Length < 1 || now.Length < 1) return;
                // The rotation is the change in the cursor's screen angle around the center since
                // the press.
                double angle = Math.Atan2(now.Y, now.X) - Math.Atan2(before.Y, before.X);
                // Here Shift rounds the angle to whole multiples of a fixed step instead of
                // locking an axis.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    angle = Math.Round(angle / 0.2617993877991494) * 0.2617993877991494;
                // The output's width-to-height ratio is passed along, because the corners are in
                // normalized units, which are not square on a non-square output.
                Selected.Corners = _dragBefore.Rotated(
                    _dragBefore.Center, angle, _outputPixels.Width / _outputPixels.Height);
                _document.NotifyChanged();
                return;

            case DragKind.MaskPoint:
                if (_masksBefore is null || Selected is null || _document is null) break;
                if (SelectedMaskPoint < 0 || EditedMask is not { } mask) break;
                // Unbend the cursor position through the mesh, starting from the point's current place.
                var mapping = new SurfaceWarp(Selected.Corners, Selected.Mesh);
                var startFromMesh = mask.Points[SelectedMaskPoint];
                // If the cursor cannot be mapped back, the point stays where it was for this move.
                if (!mapping.TryUnmap(ToOutput(p) + _maskGrabOffset, startFromMesh, out var from)) return;
                // This drag edits the current mask on each move, changing only the one point.
                Selected.Masks = Replaced(Selected.Masks, _editMaskIndex,
                    mask.WithPoint(SelectedMaskPoint, from));
                _document.NotifyChanged();
                return;

            case DragKind.MaskShape:
                if (_masksBefore is null || Selected is null || _document is null || !MaskActive) break;
                // Both positions are unbent through the mesh, so the shape moves in surface space.
                var mappingY = new SurfaceWarp(Selected.Corners, Selected.Mesh);
                // The shape is rebuilt from its drag-start copy each time, so offsets do not add
                // up across moves.
                var originalMask = _masksBefore[_editMaskIndex];
                // The original first point is the start guess for unmapping the press position,
                // and that result is the guess for the current position.
                var firstPoint = originalMask.Points[0];
                if (!mappingY.TryUnmap(_dragStartOutput, firstPoint, out var fromY)) return;
                if (!mappingY.TryUnmap(ToOutput(p), fromY, out var toY)) return;
                // The surface-space difference between the two unmapped positions moves every
                // point, and Mask.Clamp is then applied to each point.
                var translated = originalMask.Translated(toY - fromY);
                Selected.Masks = Replaced(_masksBefore, _editMaskIndex,
                    translated.With(translated.Points.Select(Mask.Clamp).ToArray()));
                _document.NotifyChanged();
                return;

            case DragKind.Edge:
            {
                if (Selected is null || _document is null || SelectedEdge < 0) break;
                // Both corners of the grabbed side move by the same output offset.
                var edgeDelta = ToOutput(p) - _dragStartOutput;
                int edgeA = SelectedEdge, edgeB = (SelectedEdge + 1) % 4;
                // Only the side's first corner is snapped. The offset is then recomputed from the
                // snapped position and applied to both corners, so the side keeps its length and
                // direction.
                var moved = Snap(_dragBefore[edgeA] + edgeDelta, Selected,
                    out double? gx, out double? gy);
                SetGuides(gx, gy);
                edgeDelta = moved - _dragBefore[edgeA];
                Selected.Corners = _dragBefore.WithCorner(edgeA, _dragBefore[edgeA] + edgeDelta).WithCorner(edgeB, _dragBefore[edgeB] + edgeDelta);
                _document.NotifyChanged();
                return;
            }

            // The when clause rejects a mesh-point drag with no mesh or no selected point; such a
            // move falls through to the cursor update.
            case DragKind.MeshPoint when Selected?.Mesh is { } mesh && _document is not null && SelectedMeshPoint >= 0:
                var map = SurfaceMapping.For(Selected.Corners);
                // Only the corner mapping is inverted, the same space HitMeshPoint and OnRender
                // use to place mesh points.
                if (!map.TryUnmap(ToOutput(p) + _meshGrabOffset, out var grabbed)) return;
                Selected.Mesh = mesh.WithPoint(SelectedMeshPoint, grabbed);
                _document.NotifyChanged();
                return;

            case DragKind.Surface:
            {
                if (Selected is null || _document is null) break;
                // A click (or a tiny mouse wobble) is not a move.
                if ((p - _dragStart).Length < 3 && Selected.Corners == _dragBefore) return;
                // Once the corners differ from the start, the threshold no longer applies, so
                // moving back near the press point still updates the surface.
                var surfaceDelta = ToOutput(p) - _dragStartOutput;
                // Snap by whichever corner lands closest to a guide, on each axis.
                double best = double.MaxValue, bestY = double.MaxValue;
                double snapX = 0, snapY = 0;
                double? gx = null, gy = null;
                // Each corner is snapped on its own. On each axis, the smallest correction among
                // corners that found a target is applied to the whole surface. Example: x
                // corrections of 0.004 and 0.002 keep 0.002, so that corner lands on its guide.
                for (int i = 0; i < 4; i++)
                {
                    var corner = _dragBefore[i] + surfaceDelta;
                    var moved = Snap(corner, Selected, out double? cx, out double? cy);
                    if (cx is not null && Math.Abs(moved.X - corner.X) < best)
                    { best = Math.Abs(moved.X - corner.X); snapX = moved.X - corner.X; gx = cx; }
                    if (cy is not null && Math.Abs(moved.Y - corner.Y) < bestY)
                    { bestY = Math.Abs(moved.Y - corner.Y); snapY = moved.Y - corner.Y; gy = cy; }
                }
                SetGuides(gx, gy);
                Selected.Corners = _dragBefore.Translate(surfaceDelta + new Vec2(snapX, snapY));
                _document.NotifyChanged();
                return;
            }
        }

        // Cursor feedback follows the same precedence as OnMouseDown: mask point, mask interior,
        // mesh point, corner, side, any surface, and otherwise the arrow.
        Cursor = MaskActive && HitMaskPoint(p) >= 0 ? Cursors.Cross :
                 MaskActive && HitMaskInside(p) ? Cursors.SizeAll :
                 MeshActive && HitMeshPoint(Selected!, p) >= 0 ? Cursors.Cross :
                 !MeshActive && !MaskActive && Selected is not null && HitCorner(Selected, p) >= 0 ? Cursors.Cross :
                 (!MeshActive && !MaskActive && Selected is not null && HitEdge(Selected, p) is var hitEdge && hitEdge >= 0) ? EdgeCursor(Selected, hitEdge) :
                 HitSurface(p) is not null ? Cursors.SizeAll : Cursors.Arrow;
    }

    /// <summary>
    /// Pressing and releasing Shift both go through the same replay, so either takes effect without
    /// moving the mouse.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) => RefreshDragOnShift(e);
    protected override void OnKeyUp(KeyEventArgs e) => RefreshDragOnShift(e);

    /// <summary>
    /// Holding or releasing Shift mid-drag changes the move, so the last motion is replayed
    /// against the new state - otherwise the lock would only apply to the *next* motion.
    /// </summary>
    private void RefreshDragOnShift(KeyEventArgs e)
    {
        if (_drag == DragKind.None || e.Key is not (Key.LeftShift or Key.RightShift)) return;
        // A synthetic mouse-move event re-runs OnMouseMove at the current mouse position, which
        // reads the Shift state again.
        OnMouseMove(new MouseEventArgs(Mouse.PrimaryDevice, e.Timestamp) { RoutedEvent = MouseMoveEvent });
    }

    /// <summary>
    /// Ends a drag. The drag kind is cleared before capture is released, so OnLostMouseCapture,
    /// raised by the release, finds no drag and records nothing a second time. Each finished kind
    /// then hands its before-state to the document under its own change name; a pan records
    /// nothing.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (_drag == DragKind.None) return;
        var finished = _drag;
        _drag = DragKind.None;
        ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
        SetGuides(null, null);
        InvalidateVisual();

        // If the selection or document went away during the drag, nothing is recorded.
        if (Selected is not null && _document is not null)
        {
            if (finished == DragKind.Scale) _document.CommitCornerDrag(Selected, _dragBefore, "Skalér surface");
            if (finished == DragKind.Rotate) _document.CommitCornerDrag(Selected, _dragBefore, "Rotér surface");
            if (finished == DragKind.Corner) _document.CommitCornerDrag(Selected, _dragBefore, "Flyt hjørne");
            if (finished == DragKind.Surface) _document.CommitCornerDrag(Selected, _dragBefore, "Flyt surface");
            if (finished == DragKind.Edge) _document.CommitCornerDrag(Selected, _dragBefore, "Flyt side");
            if (finished == DragKind.MeshPoint) CommitMeshDrag();
            if (finished == DragKind.MaskPoint) CommitMaskDrag("Flyt maskepunkt");
            if (finished == DragKind.MaskShape) CommitMaskDrag("Flyt maske");
        }
    }

    /// <summary>
    /// Mesh counterpart of CommitMaskDrag: passes the setter, the mesh from drag start and the
    /// current mesh, then forgets the start.
    /// </summary>
    private void CommitMeshDrag()
    {
        var surface = Selected;
        if (surface is null || _document is null) return;
        _document.CommitDrag(
            "Flyt mesh-punkt",
            v => surface.Mesh = v,
            _meshBefore!,
            surface.Mesh);
        _meshBefore = null;
    }

    /// <summary>Index of the mesh point under the cursor, or -1 - points are drawn where they sit on the surface.</summary>
    private int HitMeshPoint(TaldeTra.Core.Model.Surface surface, Point p)
    {
        // Mesh points are placed through the corner mapping and hit-tested there within
        // MeshHitRadius pixels; a surface with no mesh has no points to hit.
        if (surface.Mesh is not { } mesh) return -1;
        var map = SurfaceMapping.For(surface.Corners);
        int best = -1;
        double bestDistance = MeshHitRadius;
        for (int i = 0; i < mesh.Points.Length; i++)
        {
            double d = (ToScreen(map.Map(mesh.Points[i])) - p).Length;
            if (d <= bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Capture can be lost without a button release. The drag is then recorded as if it had
    /// finished, and the drag state is cleared.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        SetGuides(null, null);
        // Pan drags record nothing here either.
        if (_drag is DragKind.Corner or DragKind.Surface or DragKind.Edge or DragKind.Scale or DragKind.Rotate && Selected is not null && _document is not null)
        {
            _document.CommitCornerDrag(Selected, _dragBefore,
                _drag == DragKind.Corner ? "Flyt hjørne"
                : _drag == DragKind.Edge ? "Flyt side"
                : _drag == DragKind.Scale ? "Skalér surface"
                : _drag == DragKind.Rotate ? "Rotér surface" : "Flyt surface");
        }
        if (_drag == DragKind.MeshPoint)
        {
            CommitMeshDrag();
        }
        if (_drag == DragKind.MaskPoint) CommitMaskDrag("Flyt maskepunkt");
        if (_drag == DragKind.MaskShape) CommitMaskDrag("Flyt maske");
        _drag = DragKind.None;
    }

    /// <summary>
    /// Zooms by 1.0015 to the power of the wheel delta, held between 0.25 and 32. Example: one
    /// standard notch of 120 multiplies the zoom by about 1.197, and -120 divides it by the same
    /// amount.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var p = e.GetPosition(this);
        // The output point under the cursor is taken before the zoom changes. Afterwards the pan
        // is shifted by however far that point moved on screen, so it stays under the cursor.
        var before = ToOutput(p);
        double factor = Math.Pow(1.0015, e.Delta);
        _zoom = Math.Clamp(_zoom * factor, 0.25, 32.0);
        // Zoom towards the cursor.
        var after = ToScreen(before);
        _pan += p - after;
        InvalidateVisual();
    }

    /// <summary>
    /// Accepts a file drag only with a document open and a target: the surface under the cursor, or
    /// else the selected one.
    /// </summary>
    protected override void OnDragOver(DragEventArgs e)
    {
        bool ok = _document is not null &&
            e.Data.GetDataPresent(DataFormats.FileDrop) &&
            (HitSurface(e.GetPosition(this)) ?? Selected) is not null;
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        if (_document is null) return;
        // Only the first dropped file is used.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
        var target = HitSurface(e.GetPosition(this)) ?? Selected;
        if (target is null) return;
        // The target is then selected, so dropping on an unselected surface also selects it.
        _document.SetMedia(target, files[0]);
        Select(target);
        e.Handled = true;
    }

    /// <summary>
    /// Freezing makes the shared static brushes and pens unmodifiable, which lets WPF use them from
    /// any thread and skip change tracking.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }
}
