using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing
{
    /// <summary>
    /// Owns every drawing on one chart pane plus the transient state for creating, hovering over
    /// and dragging them. Positions are bar indices on X and prices on Y. Pixels are used only for
    /// hit-testing and rendering.
    /// </summary>
    public class DrawingManager
    {
        private readonly List<DrawingObject> _drawings = new();
        private DrawingObject _selectedDrawing;
        private ChartDrawingMode _currentMode = ChartDrawingMode.None;
        private bool _isCreating;
        /// <summary>
        /// Number of creation clicks taken in the current mode. It is 0 when idle, 1 after the
        /// anchor, and 2 after the middle point of a three-point tool.
        /// </summary>
        private int _clickCount;
        /// <summary>
        /// _start is the first click. _end follows the pointer while creating, so the preview can
        /// draw to the cursor.
        /// </summary>
        private double _startX, _startY, _endX, _endY;
        /// <summary>
        /// Middle point of the three-point Fibonacci tools. It is fixed on the second click, while
        /// _end keeps following the pointer until the third.
        /// </summary>
        private double _secondX, _secondY;

        /// <summary>
        /// Non-null only between the press and release of a freehand stroke. It is not in _drawings
        /// until release.
        /// </summary>
        private FreeHandDrawing _activeFreeHand;

        private double _hoverX, _hoverY;
        private bool _hasHover;

        private bool _isDragging;
        private double _dragLastX, _dragLastY;
        /// <summary>Pixels per price unit when the handle drag began; a text resize scales by pixels.</summary>
        private double _dragPixelsPerPrice;
        /// <summary>
        /// Which part of the selected drawing a drag moves. It is "start", "middle", "end", "body"
        /// or "resize", or empty when no drag is active.
        /// </summary>
        private string _dragHandle = "";

        public Func<IReadOnlyList<Candle>> CandlesProvider { get; set; }

        /// <summary>
        /// While true, AddDrawing skips anchor capture so a bulk reload pays for it once through
        /// CaptureAnchorsForAll.
        /// </summary>
        public bool IsLoadingFromPersistence { get; set; }

        public static Func<double, string> PriceLabelProvider { get; set; }
        public static Func<int, string> TimeLabelProvider { get; set; }

        public ChartDrawingMode CurrentMode => _currentMode;
        public IReadOnlyList<DrawingObject> Drawings => _drawings;
        public DrawingObject SelectedDrawing => _selectedDrawing;
        public bool IsCreating => _isCreating;
        public bool IsFreeHandCreating => _activeFreeHand != null;
        public bool IsDragging => _isDragging;

        public event Action DrawingCompleted;
        public event Action<DrawingObject> DrawingSelected;
        public event Action DrawingDeselected;
        /// <summary>
        /// Fired when the user releases mouse-up after dragging an AlertLine,
        /// carrying the alert id and the new price.
        /// </summary>
        public event Action<ulong, double> AlertLineDragCompleted;

        /// <summary>
        /// Fired whenever an AlertLine leaves the drawings collection
        /// (remove selected, remove, remove last, Clear All).
        /// </summary>
        public event Action<ulong> AlertLineRemoved;

        public void SetMode(ChartDrawingMode mode)
        {
            // Dropping half-finished creation state stops a click count or freehand stroke from
            // the previous tool leaking into the new one.
            _isCreating = false; _clickCount = 0; _activeFreeHand = null; _hasHover = false;
            _currentMode = mode;
        }
        public void ResetMode() => SetMode(ChartDrawingMode.None);

        public void RenderAll(DrawingContext ctx, ChartViewport vp, double w, double h)
        {
            foreach (var d in _drawings)
                d.Draw(ctx, vp, w, h);

            // The preview is drawn after the committed drawings so it sits on top. It needs at
            // least the first anchor click.
            if (_isCreating && _clickCount >= 1)
                RenderPreview(ctx, vp, w, h);

            // Hover ghosts appear only before the first click. Once creation starts, the real
            // preview replaces them.
            if (!_isCreating)
                RenderHoverPreview(ctx, vp, w, h);
        }

        private void RenderHoverPreview(DrawingContext ctx, ChartViewport vp, double w, double h)
        {
            if (!UsesHoverPreview(_currentMode) || !_hasHover)
                return;

            // The bar index is truncated, not rounded. A hover at 12.7 bars draws at bar 12, which
            // is also where the click would place the line.
            var x = vp.IndexToX((int)_hoverX, w);
            var y = vp.PriceToY(_hoverY, h);
            var color = _currentMode == ChartDrawingMode.ChartMarker
                ? Color.Parse("#9B59B6")
                : Color.FromArgb(190, 255, 210, 70);
            var dashPen = new Pen(new SolidColorBrush(color), 1.5, new DashStyle(new double[] { 7, 4 }, 0));
            var markerBrush = new SolidColorBrush(Color.FromArgb(80, color.R, color.G, color.B));

            switch (_currentMode)
            {
                case ChartDrawingMode.HorizontalLine:
                    ctx.DrawLine(dashPen, new Point(0, y), new Point(w, y));
                    // The marker is kept 12 px in from the right edge. It is never drawn left of 8
                    // px, so it stays visible on a very narrow pane.
                    ctx.DrawEllipse(markerBrush, dashPen, new Point(Math.Max(8, w - 12), y), 4, 4);
                    break;
                case ChartDrawingMode.VerticalLine:
                case ChartDrawingMode.ChartMarker:
                    ctx.DrawLine(dashPen, new Point(x, 0), new Point(x, h));
                    ctx.DrawEllipse(markerBrush, dashPen, new Point(x, Math.Max(8, h - 12)), 4, 4);
                    break;
                case ChartDrawingMode.AddText:
                case ChartDrawingMode.AddLabel:
                    DrawTextHoverPreview(ctx, x, y, _currentMode == ChartDrawingMode.AddText ? "Text" : "Label", color);
                    break;
                case ChartDrawingMode.FreeHand:
                    ctx.DrawEllipse(markerBrush, dashPen, new Point(x, y), 5, 5);
                    break;
            }
        }

        private static void DrawTextHoverPreview(DrawingContext ctx, double x, double y, string text, Color color)
        {
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(220, color.R, color.G, color.B)))
            {
                DashStyle = DashStyle.Dash
            };
            var fill = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0));
            var textBrush = new SolidColorBrush(Color.FromArgb(220, color.R, color.G, color.B));
            var formatted = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                12,
                textBrush);
            // The box is padded 4 px on every side around the text. The text is centred vertically
            // on the pointer's price.
            var rect = new Rect(x - 4, y - formatted.Height / 2 - 4, formatted.Width + 8, formatted.Height + 8);
            ctx.DrawRectangle(fill, pen, rect);
            ctx.DrawText(formatted, new Point(x, y - formatted.Height / 2));
        }

        /// <summary>
        /// Only the single-click tools show a ghost while hovering. Multi-click tools show nothing
        /// until their first anchor exists.
        /// </summary>
        private static bool UsesHoverPreview(ChartDrawingMode mode)
        {
            return mode == ChartDrawingMode.FreeHand
                || mode == ChartDrawingMode.HorizontalLine
                || mode == ChartDrawingMode.VerticalLine
                || mode == ChartDrawingMode.ChartMarker
                || mode == ChartDrawingMode.AddText
                || mode == ChartDrawingMode.AddLabel;
        }

        public void RenderAxisLabels(DrawingContext ctx, ChartViewport vp, double w, double h)
        {
            foreach (var d in _drawings)
                d.DrawAxisLabels(ctx, vp, w, h);

            // The axis badges follow the same rule as RenderAll: hover badges only while no
            // creation is in progress.
            if (!_isCreating)
                RenderHoverAxisPreview(ctx, vp, w, h);
        }

        private void RenderHoverAxisPreview(DrawingContext ctx, ChartViewport vp, double w, double h)
        {
            if (!_hasHover)
                return;

            var color = _currentMode == ChartDrawingMode.ChartMarker
                ? Color.Parse("#9B59B6")
                : Color.FromArgb(190, 255, 210, 70);

            switch (_currentMode)
            {
                case ChartDrawingMode.HorizontalLine:
                    DrawingLabelHelper.DrawPriceBadge(ctx, w, h, vp.PriceToY(_hoverY, h), _hoverY, color);
                    break;
                case ChartDrawingMode.VerticalLine:
                case ChartDrawingMode.ChartMarker:
                    var x = vp.IndexToX((int)_hoverX, w);
                    DrawingLabelHelper.DrawTimeBadge(ctx, w, h, x, (int)_hoverX, color);
                    break;
            }
        }

        /// <summary>
        /// Draws the in-progress shape from _start to the live _end. Nothing here is added to
        /// _drawings.
        /// </summary>
        private void RenderPreview(DrawingContext ctx, ChartViewport vp, double w, double h)
        {
            var dc = Color.FromArgb(180, 128, 128, 128);
            var dp = new Pen(new SolidColorBrush(dc), 1.0) { DashStyle = DashStyle.Dot };
            var db = new SolidColorBrush(dc);

            switch (_currentMode)
            {
                case ChartDrawingMode.FreeHand:
                    _activeFreeHand?.Draw(ctx, vp, w, h);
                    break;

                case ChartDrawingMode.FibonacciRetracement:
                    new FibonacciRetracements((int)_startX, _startY, (int)_endX, _endY)
                    { LineColor = Color.Parse("#2196F3"), ShowLabels = true, ShowPrices = true }.Draw(ctx, vp, w, h);
                    break;

                case ChartDrawingMode.FibonacciFan:
                    new FibonacciFan((int)_startX, _startY, (int)_endX, _endY)
                    { LineColor = Color.Parse("#FF9800") }.Draw(ctx, vp, w, h);
                    break;

                case ChartDrawingMode.FibonacciProjection:
                    // With only the first click, there is just a dotted leg to the cursor. The
                    // full projection needs the fixed middle point.
                    if (_clickCount == 1)
                    {
                        var x1 = vp.IndexToX((int)_startX, w); var y1 = vp.PriceToY(_startY, h);
                        var x2 = vp.IndexToX((int)_endX, w); var y2 = vp.PriceToY(_endY, h);
                        ctx.DrawLine(dp, new Point(x1, y1), new Point(x2, y2));
                        ctx.DrawEllipse(db, null, new Point(x1, y1), 5, 5);
                        ctx.DrawEllipse(null, dp, new Point(x2, y2), 4, 4);
                    }
                    else if (_clickCount >= 2)
                        new FibonacciProjection((int)_startX, _startY, (int)_secondX, _secondY, (int)_endX, _endY)
                        { LineColor = Color.Parse("#4CAF50"), ShowLabels = true, ShowPrices = true }.Draw(ctx, vp, w, h);
                    break;

                case ChartDrawingMode.FibonacciChannel:
                    if (_clickCount == 1)
                    {
                        var x1 = vp.IndexToX((int)_startX, w); var y1 = vp.PriceToY(_startY, h);
                        var x2 = vp.IndexToX((int)_endX, w); var y2 = vp.PriceToY(_endY, h);
                        ctx.DrawLine(dp, new Point(x1, y1), new Point(x2, y2));
                        ctx.DrawEllipse(db, null, new Point(x1, y1), 5, 5);
                        ctx.DrawEllipse(null, dp, new Point(x2, y2), 4, 4);
                    }
                    else if (_clickCount >= 2)
                        new FibonacciChannel((int)_startX, _startY, (int)_secondX, _secondY, (int)_endX, _endY)
                        { LineColor = Color.Parse("#9C27B0"), ShowLabels = true }.Draw(ctx, vp, w, h);
                    break;

                case ChartDrawingMode.TrendLine:
                {
                    double tlX1 = vp.IndexToX((int)_startX, w);
                    double tlY1 = vp.PriceToY(_startY, h);
                    double tlX2 = vp.IndexToX((int)_endX, w);
                    double tlY2 = vp.PriceToY(_endY, h);
                    var tlP1 = new Point(tlX1, tlY1);
                    var tlP2 = new Point(tlX2, tlY2);
                    // A wide, faint pen is drawn first and the thin line over it, which gives a
                    // glow around the preview.
                    var glowPen = new Pen(new SolidColorBrush(Color.FromArgb(60, 220, 38, 38)), 6.0) { LineCap = PenLineCap.Round };
                    ctx.DrawLine(glowPen, tlP1, tlP2);
                    var linePen = new Pen(new SolidColorBrush(Color.FromArgb(160, 220, 38, 38)), 1.5) { LineCap = PenLineCap.Round };
                    ctx.DrawLine(linePen, tlP1, tlP2);
                    var anchorBrush = new SolidColorBrush(Color.FromArgb(220, 220, 38, 38));
                    var ringPen = new Pen(anchorBrush, 1.2);
                    // The filled dot marks the fixed anchor and the hollow ring marks the end
                    // still following the cursor.
                    ctx.DrawEllipse(anchorBrush, null, tlP1, 4, 4);
                    ctx.DrawEllipse(null, ringPen, tlP2, 4, 4);
                }
                    break;

                case ChartDrawingMode.Ray:
                {
                    double rX1 = vp.IndexToX((int)_startX, w);
                    double rY1 = vp.PriceToY(_startY, h);
                    double rX2 = vp.IndexToX((int)_endX, w);
                    double rY2 = vp.PriceToY(_endY, h);
                    var rP1 = new Point(rX1, rY1);
                    var rP2 = new Point(rX2, rY2);
                    // The line is extended from the first point through the second to the pane's
                    // edge on the second point's side, as the committed RayLine draws it.
                    var rP3 = RayLine.RayEnd(rP1, rP2, w, h);
                    ctx.DrawLine(dp, rP1, rP3);
                    ctx.DrawEllipse(db, null, rP1, 4, 4);
                    ctx.DrawEllipse(null, dp, rP2, 4, 4);
                    break;
                }

                case ChartDrawingMode.ArrowedLine:
                {
                    double alX1 = vp.IndexToX((int)_startX, w);
                    double alY1 = vp.PriceToY(_startY, h);
                    double alX2 = vp.IndexToX((int)_endX, w);
                    double alY2 = vp.PriceToY(_endY, h);
                    var alP1 = new Point(alX1, alY1);
                    var alP2 = new Point(alX2, alY2);
                    ctx.DrawLine(dp, alP1, alP2);
                    ctx.DrawEllipse(db, null, alP1, 4, 4);
                    double alAngle = Math.Atan2(alY2 - alY1, alX2 - alX1);
                    double alArrow = 10;
                    // The arrowhead is two 10 px strokes angled ±30° (π/6) back from the line's
                    // direction at the end point.
                    var arrowP1 = new Point(alX2 - alArrow * Math.Cos(alAngle - Math.PI / 6), alY2 - alArrow * Math.Sin(alAngle - Math.PI / 6));
                    var arrowP2 = new Point(alX2 - alArrow * Math.Cos(alAngle + Math.PI / 6), alY2 - alArrow * Math.Sin(alAngle + Math.PI / 6));
                    var arrowPen = new Pen(db, 1.0);
                    ctx.DrawLine(arrowPen, new Point(alX2, alY2), arrowP1);
                    ctx.DrawLine(arrowPen, new Point(alX2, alY2), arrowP2);
                    break;
                }

                case ChartDrawingMode.Rectangle:
                {
                    double rcX1 = vp.IndexToX((int)_startX, w);
                    double rcY1 = vp.PriceToY(_startY, h);
                    double rcX2 = vp.IndexToX((int)_endX, w);
                    double rcY2 = vp.PriceToY(_endY, h);
                    // Min and Abs keep the width and height positive, so a drag up or to the left
                    // previews the same as a drag down-right.
                    var rcRect = new Rect(Math.Min(rcX1, rcX2), Math.Min(rcY1, rcY2), Math.Abs(rcX2 - rcX1), Math.Abs(rcY2 - rcY1));
                    ctx.DrawRectangle(null, dp, rcRect);
                    break;
                }

                case ChartDrawingMode.Ellipse:
                {
                    double elX1 = vp.IndexToX((int)_startX, w);
                    double elY1 = vp.PriceToY(_startY, h);
                    double elX2 = vp.IndexToX((int)_endX, w);
                    double elY2 = vp.PriceToY(_endY, h);
                    var elRect = new Rect(Math.Min(elX1, elX2), Math.Min(elY1, elY2), Math.Abs(elX2 - elX1), Math.Abs(elY2 - elY1));
                    // The ellipse is inscribed in the same normalised box as the rectangle,
                    // centred with half-width and half-height radii.
                    ctx.DrawEllipse(null, dp, new Point(elRect.X + elRect.Width / 2, elRect.Y + elRect.Height / 2), elRect.Width / 2, elRect.Height / 2);
                    break;
                }

                case ChartDrawingMode.HorizontalLine:
                {
                    double hlY = vp.PriceToY(_startY, h);
                    ctx.DrawLine(dp, new Point(0, hlY), new Point(w, hlY));
                    ctx.DrawEllipse(db, null, new Point(w / 2, hlY), 4, 4);
                    DrawingLabelHelper.DrawPriceBadge(ctx, w, h, hlY, _startY, Colors.Yellow);
                    break;
                }

                case ChartDrawingMode.VerticalLine:
                {
                    double vlX = vp.IndexToX((int)_startX, w);
                    ctx.DrawLine(dp, new Point(vlX, 0), new Point(vlX, h));
                    ctx.DrawEllipse(db, null, new Point(vlX, h / 2), 4, 4);
                    DrawingLabelHelper.DrawTimeBadge(ctx, w, h, vlX, (int)_startX, Colors.Yellow);
                    break;
                }

                case ChartDrawingMode.ChartMarker:
                {
                    double mkX = vp.IndexToX((int)_startX, w);
                    var mkDash = new DashStyle(new double[] { 7, 4 }, 0);
                    var mkPen = new Pen(new SolidColorBrush(Color.Parse("#9B59B6")), 1.5) { DashStyle = mkDash };
                    ctx.DrawLine(mkPen, new Point(mkX, 0), new Point(mkX, h));
                    break;
                }

                case ChartDrawingMode.CycleLine:       // fall through to advanced drawing below
                case ChartDrawingMode.AndrewsPitchfork: // fall through to advanced drawing below
                case ChartDrawingMode.Triangle:        // fall through to advanced drawing below
                case ChartDrawingMode.ElliottCorrectiveWave: // fall through to advanced drawing below
                case ChartDrawingMode.ElliottMotive:   // fall through to advanced drawing below
                case ChartDrawingMode.FibonacciArcs:   // fall through to advanced drawing below
                case ChartDrawingMode.FibonacciTimeZone: // fall through to advanced drawing below
                case ChartDrawingMode.GannFan:          // fall through to advanced drawing below
                case ChartDrawingMode.GannGrid:         // fall through to advanced drawing below
                case ChartDrawingMode.GannLine:         // fall through to advanced drawing below
                case ChartDrawingMode.StandardDeviationChannel: // fall through to advanced drawing below
                case ChartDrawingMode.LinearRegressionChannel: // fall through to advanced drawing below
                case ChartDrawingMode.TrendlineByAngle:   // fall through to advanced drawing below
                {
                    // Draw preview for these advanced tools using AdvancedTwoPointDrawing
                    var previewColor = GetAdvancedColor(_currentMode);
                    new AdvancedTwoPointDrawing(_currentMode, (int)_startX, _startY, (int)_endX, _endY)
                    { LineColor = previewColor }.Draw(ctx, vp, w, h);
                }
                    break;

                case ChartDrawingMode.AddText:     // Fall through - text tool
                case ChartDrawingMode.AddLabel:    // Fall through - label tool
                    break;
            }
        }

        /// <summary>
        /// The same colour is used for both the preview and the committed drawing, so the two
        /// match.
        /// </summary>
        internal static Color GetAdvancedColor(ChartDrawingMode mode) => mode switch
        {
            ChartDrawingMode.CycleLine => Color.Parse("#00BCD4"),
            ChartDrawingMode.AndrewsPitchfork => Color.Parse("#FF5722"),
            ChartDrawingMode.Triangle => Color.Parse("#8BC34A"),
            ChartDrawingMode.ElliottCorrectiveWave => Color.Parse("#E91E63"),
            ChartDrawingMode.ElliottMotive => Color.Parse("#F44336"),
            ChartDrawingMode.FibonacciArcs => Color.Parse("#3F51B5"),
            ChartDrawingMode.FibonacciTimeZone => Color.Parse("#009688"),
            ChartDrawingMode.GannFan => Color.Parse("#FFC107"),
            ChartDrawingMode.GannGrid => Color.Parse("#FFEB3B"),
            ChartDrawingMode.GannLine => Color.Parse("#FF9800"),
            ChartDrawingMode.StandardDeviationChannel => Color.Parse("#673AB7"),
            ChartDrawingMode.LinearRegressionChannel => Color.Parse("#795548"),
            ChartDrawingMode.TrendlineByAngle => Color.Parse("#607D8B"),
            _ => Colors.Yellow
        };

        // ═══ Pointer Events ═══
        public bool OnPointerPressed(double chartX, double chartY, ChartViewport vp, double chartW, double chartH)
        {
            return OnPointerPressed(chartX, chartY, vp, chartW, chartH, false);
        }

        /// <summary>
        /// MT-style pointer press with optional additive multi-select.
        /// When additive=true (shift or ctrl held) and the press hits a drawing that
        /// is already selected, the drawing is DEselected instead of starting a drag.
        /// When additive=true and the press hits an unselected drawing, it's ADDED
        /// to the current selection without deselecting others.
        /// </summary>
        public bool OnPointerPressed(double chartX, double chartY, ChartViewport vp, double chartW, double chartH, bool additive)
        {
            // While a tool is active, every press feeds creation and existing drawings are never
            // hit-tested or selected.
            if (_currentMode != ChartDrawingMode.None)
                return HandleCreationClick(chartX, chartY);

            // Hit tests run in pixels. The incoming bar index is truncated before conversion, the
            // same as the hover ghost.
            var px = new Point(vp.IndexToX((int)chartX, chartW), vp.PriceToY(chartY, chartH));

            // Check for handle drag on already-selected drawing
            if (!additive && _selectedDrawing != null && !_selectedDrawing.IsLocked)
            {
                // Handles are checked before the body hit test, so grabbing an endpoint of the
                // selected drawing resizes it rather than moving it. Additive presses skip this
                // and only toggle selection.
                var handle = GetHandle(px, _selectedDrawing, vp, chartW, chartH);
                if (handle != "")
                {
                    _dragPixelsPerPrice = vp.PriceToY(0, chartH) - vp.PriceToY(1, chartH);
                    _isDragging = true;
                    _dragHandle = handle;
                    _dragLastX = chartX;
                    _dragLastY = chartY;
                    return true;
                }
            }

            // Hit-test drawings top-down
            for (int i = _drawings.Count - 1; i >= 0; i--)
            {
                var d = _drawings[i];
                // Hidden and locked drawings are invisible to the pointer, so a click falls
                // through to whatever lies beneath them.
                if (!d.IsVisible || d.IsLocked) continue;
                if (d.HitTest(px, vp, chartW, chartH))
                {
                    if (additive)
                    {
                        // Ctrl/Shift-click toggles inclusion in selection
                        d.IsSelected = !d.IsSelected;
                        if (d.IsSelected)
                        {
                            _selectedDrawing = d;
                            DrawingSelected?.Invoke(d);
                        }
                        else if (_selectedDrawing == d)
                        {
                            // Selection events are raised only when _selectedDrawing itself
                            // changes. Toggling off some other member of the multi-selection is
                            // silent.
                            _selectedDrawing = null;
                            DrawingDeselected?.Invoke();
                        }
                        return true;
                    }

                    foreach (var other in _drawings) other.IsSelected = other == d;
                    _selectedDrawing = d;
                    DrawingSelected?.Invoke(_selectedDrawing);
                    _isDragging = true;
                    _dragHandle = "body";
                    _dragLastX = chartX;
                    _dragLastY = chartY;
                    return true;
                }
            }

            // Clear selection if clicking empty space (non-additive only)
            if (!additive && HasAnySelection())
            {
                DeselectAll();
                return false;
            }
            return false;
        }

        /// <summary>
        /// The IsSelected flags are checked as well, because an additive toggle-off can clear
        /// _selectedDrawing while other drawings remain flagged.
        /// </summary>
        private bool HasAnySelection()
        {
            if (_selectedDrawing != null) return true;
            for (int i = 0; i < _drawings.Count; i++)
                if (_drawings[i].IsSelected) return true;
            return false;
        }

        /// <summary>
        /// Adds a drawing to the selection programmatically (used by marquee select).
        /// </summary>
        public void AddToSelection(DrawingObject drawing)
        {
            if (drawing == null || drawing.IsLocked) return;
            // Drawings that belong to another manager are ignored, so selection never points
            // outside this collection.
            if (!_drawings.Contains(drawing)) return;
            drawing.IsSelected = true;
            _selectedDrawing = drawing;
            DrawingSelected?.Invoke(drawing);
        }

        /// <summary>
        /// Alt+drag-to-copy gesture (MT-equivalent).
        /// Called BEFORE OnPointerPressed on an Alt+click. If the press hits an
        /// existing drawing, a clone is inserted at the end of the collection,
        /// the clone becomes the active selection, and drag mode flips to "body"
        /// so subsequent movement operates on the clone rather than the original.
        ///
        /// Promotion (commit vs revert) is deferred: on Alt-drag we keep a
        /// "copy pending" flag — on PointerReleased we either (a) finish
        /// normally if the user actually dragged (copy committed), or
        /// (b) delete the clone if the user's release was a pure click
        /// (because a single click has no business creating a duplicate).
        /// Returns true when a copy was armed; the caller should then allow
        /// normal drag code to run from the clone.
        /// </summary>
        public bool TryBeginCopyDrag(double chartX, double chartY, ChartViewport vp, double chartW, double chartH)
        {
            if (_currentMode != ChartDrawingMode.None)
                return false;

            var px = new Point(vp.IndexToX((int)chartX, chartW), vp.PriceToY(chartY, chartH));

            // Only drawings that ARE ALREADY SELECTED participate in Alt+drag
            // copy. If you just click on an unselected drawing with Alt held,
            // that should select it (via the regular additive/non-additive
            // path), not spawn a duplicate. Otherwise Alt+a stray click duplicates.
            for (int i = _drawings.Count - 1; i >= 0; i--)
            {
                var d = _drawings[i];
                if (!d.IsVisible || d.IsLocked || !d.IsSelected) continue;
                if (!d.HitTest(px, vp, chartW, chartH)) continue;

                // Clone & insert at end so it draws ABOVE original briefly
                var clone = d.Clone();
                // The clone is added before the selection swap so that DeselectAll also clears the
                // original's flag.
                _drawings.Add(clone);

                // Swap selection to the clone
                DeselectAll();
                clone.IsSelected = true;
                _selectedDrawing = clone;
                DrawingSelected?.Invoke(clone);

                // Flip drag handle & origin — dragging the clone immediately
                _isDragging = true;
                // The pending and moved flags are resolved in OnPointerReleased. Until then the
                // clone exists only on trial.
                _copyDragPending = true;
                _copyDragMoved = false;
                _dragHandle = "body";
                _dragLastX = chartX;
                _dragLastY = chartY;
                return true;
            }
            return false;
        }

        public bool OnPointerMoved(double chartX, double chartY)
        {
            // The hover is recorded on every move, even during a drag, so the ghost is correct as
            // soon as the current operation ends.
            _hasHover = true;
            _hoverX = chartX; _hoverY = chartY;

            // Freehand points are appended raw, one per move event. The X value is truncated to a
            // bar.
            if (_activeFreeHand != null)
            {
                _activeFreeHand.AddPoint((int)chartX, chartY);
                return true;
            }

            // Creation takes priority over dragging. _end follows the cursor for the preview and
            // the next click.
            if (_isCreating && _clickCount >= 1)
            {
                _endX = chartX; _endY = chartY;
                return true;
            }

            if (_isDragging && _selectedDrawing != null)
            {
                // Deltas are in chart units: bars and price. They are measured from the last move,
                // not from the press, so each event applies only the increment.
                double dx = chartX - _dragLastX;
                double dy = chartY - _dragLastY;

                // If this is an Alt+drag copy (TryBeginCopyDrag armed the flag),
                // remember we actually moved so PointerReleased knows to keep
                // the clone instead of reverting it as an accidental click.
                if (_copyDragPending && (dx != 0 || dy != 0))
                    _copyDragMoved = true;

                ApplyDrag(_selectedDrawing, _dragHandle, dx, dy);
                // X advances only by the whole bars ApplyDrag applied, so the remainder carries
                // into the next move and the drawing keeps up with the pointer.
                _dragLastX += Math.Round(dx); _dragLastY = chartY;
                return true;
            }

            // Hover-driven preview modes still need redraw even without drag/creation.
            if (UsesHoverPreview(_currentMode))
                return true;

            return false;
        }

        public bool OnPointerReleased()
        {
            if (_activeFreeHand != null)
            {
                // A stroke of fewer than two points is a bare click. It is discarded and leaves
                // the tool armed without calling Finish.
                if (_activeFreeHand.PointCount >= 2)
                {
                    _drawings.Add(_activeFreeHand);
                    _activeFreeHand = null;
                    Finish();
                }
                else { _activeFreeHand = null; _isCreating = false; _clickCount = 0; }
                return true;
            }

            if (_isDragging)
            {
                // When the user drags an AlertLine, report the alert id and the
                // new price so the owner of the backing alert can update it.
                if (_selectedDrawing is AlertLine alertLine && alertLine.AlertId > 0)
                    AlertLineDragCompleted?.Invoke(alertLine.AlertId, alertLine.Price);

                // Refresh time anchors so the drawing stays glued to the candle
                // it now points at.
                CaptureAnchorsForSelected();
                _isDragging = false;
                _dragHandle = "";

                // Resolve Alt+drag-to-copy: if the user moved the clone we
                // keep it; if the release was a bare click (no movement),
                // treat it as an accidental gesture and delete the clone.
                if (_copyDragPending)
                {
                    _copyDragPending = false;
                    if (_copyDragMoved)
                    {
                        // Committed copy — fire DrawingCompleted.
                        _copyDragMoved = false;
                        DrawingCompleted?.Invoke();
                    }
                    else
                    {
                        _copyDragMoved = false;
                        // The clone is removed without NotifyAlertLineRemoved, so a cancelled copy
                        // of an AlertLine raises no removal event.
                        var staleSelection = _selectedDrawing;
                        DeselectAll();
                        if (staleSelection != null)
                            _drawings.Remove(staleSelection);
                    }
                }
                return true;
            }

            return false;
        }

        private bool _copyDragPending;
        private bool _copyDragMoved;

        /// <summary>
        /// Return value: true when the click was consumed by the current tool. A third click on a
        /// two-point tool cannot occur, because Finish resets the count at two.
        /// </summary>
        private bool HandleCreationClick(double chartX, double chartY)
        {
            _clickCount++;
            // The three-point tools take start, middle and end. Every other multi-click tool
            // finishes on its second click.
            bool ThreePt = _currentMode == ChartDrawingMode.FibonacciProjection || _currentMode == ChartDrawingMode.FibonacciChannel;

            if (_clickCount == 1)
            {
                // _end starts at the anchor so the first preview frame is a zero-length shape
                // rather than a stale one.
                _startX = chartX; _startY = chartY; _endX = chartX; _endY = chartY;
                _isCreating = true;

                if (_currentMode == ChartDrawingMode.FreeHand)
                { _activeFreeHand = new FreeHandDrawing((int)chartX, chartY) { LineColor = Colors.Red }; return true; }

                // Single-click drawing modes — line/marker/text variants need only one anchor.
                switch (_currentMode)
                {
                    case ChartDrawingMode.HorizontalLine:
                        _drawings.Add(new HorizontalLine(chartY) { LineColor = Colors.Red });
                        Finish();
                        return true;
                    case ChartDrawingMode.VerticalLine:
                        _drawings.Add(new VerticalLine((int)chartX) { LineColor = Colors.Red });
                        Finish();
                        return true;
                    case ChartDrawingMode.ChartMarker:
                        _drawings.Add(new ChartMarkerLine((int)chartX));
                        Finish();
                        return true;
                    case ChartDrawingMode.AddText:
                    case ChartDrawingMode.AddLabel:
                    {
                        var defaultText = _currentMode == ChartDrawingMode.AddText ? "Text" : "Label";
                        var tl = new TextLabel((int)chartX, chartY, defaultText)
                        {
                            Text = defaultText,
                            LineColor = Color.Parse("#FFFF00")
                        };
                        _drawings.Add(tl);
                        Finish();
                        return true;
                    }
                }
                // Two-point modes stay in creation with one click counted, waiting for the second.
                return true; // two-point modes wait for the second click
            }
            else if (_clickCount == 2)
            {
                _endX = chartX; _endY = chartY;
                // For three-point tools, the second click fixes the middle point and waits for a
                // third.
                if (ThreePt) { _secondX = chartX; _secondY = chartY; return true; }
                switch (_currentMode)
                {
                    case ChartDrawingMode.FibonacciRetracement:
                        _drawings.Add(new FibonacciRetracements((int)_startX, _startY, (int)_endX, _endY)
                        { LineColor = Color.Parse("#2196F3"), ShowLabels = true, ShowPrices = true }); break;
                    case ChartDrawingMode.FibonacciFan:
                        _drawings.Add(new FibonacciFan((int)_startX, _startY, (int)_endX, _endY)
                        { LineColor = Color.Parse("#FF9800") }); break;
                    case ChartDrawingMode.TrendLine:
                        _drawings.Add(new TrendLine((int)_startX, _startY, (int)_endX, _endY) { LineColor = Colors.Red }); break;
                    case ChartDrawingMode.ArrowedLine:
                        _drawings.Add(new TrendLine((int)_startX, _startY, (int)_endX, _endY) { LineColor = Colors.Red, HasArrow = true }); break;
                    case ChartDrawingMode.Ray:
                        _drawings.Add(new RayLine((int)_startX, _startY, (int)_endX, _endY) { LineColor = Colors.Red }); break;
                    case ChartDrawingMode.Rectangle:
                        _drawings.Add(new RectangleDrawing((int)_startX, _startY, (int)_endX, _endY)); break;
                    case ChartDrawingMode.Ellipse:
                        _drawings.Add(new EllipseDrawing((int)_startX, _startY, (int)_endX, _endY)); break;
                    case ChartDrawingMode.CycleLine:       // fall through to advanced drawing below
                    case ChartDrawingMode.AndrewsPitchfork: // fall through to advanced drawing below
                    case ChartDrawingMode.Triangle:        // fall through to advanced drawing below
                    case ChartDrawingMode.ElliottCorrectiveWave: // fall through to advanced drawing below
                    case ChartDrawingMode.ElliottMotive:   // fall through to advanced drawing below
                    case ChartDrawingMode.FibonacciArcs:   // fall through to advanced drawing below
                    case ChartDrawingMode.FibonacciTimeZone: // fall through to advanced drawing below
                    case ChartDrawingMode.GannFan:          // fall through to advanced drawing below
                    case ChartDrawingMode.GannGrid:         // fall through to advanced drawing below
                    case ChartDrawingMode.GannLine:         // fall through to advanced drawing below
                    case ChartDrawingMode.StandardDeviationChannel: // fall through to advanced drawing below
                    case ChartDrawingMode.LinearRegressionChannel: // fall through to advanced drawing below
                    case ChartDrawingMode.TrendlineByAngle:   // fall through to advanced drawing below
                        _drawings.Add(new AdvancedTwoPointDrawing(_currentMode, (int)_startX, _startY, (int)_endX, _endY)
                        { LineColor = GetAdvancedColor(_currentMode) }); break;
                    case ChartDrawingMode.AddText:     // Fall through - text tool
                    case ChartDrawingMode.AddLabel:    // Fall through - label tool
                        break;
                }
                // Finish also runs for AddText and AddLabel, which never reach this point after a
                // single click. It selects whatever drawing was last in the list.
                Finish();
                return true;
            }
            else if (_clickCount == 3 && ThreePt)
            {
                switch (_currentMode)
                {
                    case ChartDrawingMode.FibonacciProjection:
                        // The third point is taken from the click itself rather than _end, so it
                        // does not depend on a move arriving first.
                        _drawings.Add(new FibonacciProjection((int)_startX, _startY, (int)_secondX, _secondY, (int)chartX, chartY)
                        { LineColor = Color.Parse("#4CAF50"), ShowLabels = true, ShowPrices = true }); break;
                    case ChartDrawingMode.FibonacciChannel:
                        _drawings.Add(new FibonacciChannel((int)_startX, _startY, (int)_secondX, _secondY, (int)chartX, chartY)
                        { LineColor = Color.Parse("#9C27B0"), ShowLabels = true }); break;
                }
                Finish(); return true;
            }
            return false;
        }

        /// <summary>
        /// Relies on the new drawing being the last element. It selects it, anchors it to candles
        /// and leaves drawing mode. Finish runs even if nothing was added.
        /// </summary>
        private void Finish()
        {
            _isCreating = false; _clickCount = 0;
            if (_drawings.Count > 0)
            {
                DeselectAll();
                var last = _drawings[^1];
                last.IsSelected = true;
                _selectedDrawing = last;
                CaptureAnchorsFor(last);
                DrawingSelected?.Invoke(last);
            }
            DrawingCompleted?.Invoke();
            // The mode is reset last, after the events, so handlers still see the mode that
            // produced the drawing.
            _currentMode = ChartDrawingMode.None;
        }

        /// <summary>
        /// Every flag is cleared, but DrawingDeselected fires only if there was a primary
        /// selection.
        /// </summary>
        public void DeselectAll() { foreach (var d in _drawings) d.IsSelected = false; if (_selectedDrawing != null) { _selectedDrawing = null; DrawingDeselected?.Invoke(); } }
        public void RemoveSelected()
        {
            if (_selectedDrawing == null)
                return;

            var removed = _selectedDrawing;
            DeselectAll();
            // The alert notification is tied to a successful removal, so a drawing already gone
            // raises nothing.
            if (_drawings.Remove(removed))
                NotifyAlertLineRemoved(removed);
        }

        /// <summary>
        /// Removes the supplied drawing from the collection — used by the right-click
        /// "Delete this drawing" menu, which needs to target ANY drawing under the
        /// cursor rather than just whatever happens to be currently selected.
        /// Also clears the selection if the target drawing was the selected one.
        /// </summary>
        public bool Remove(DrawingObject drawing)
        {
            if (drawing == null)
                return false;
            // A non-selected target is only unflagged, so the current primary selection survives
            // deleting some other drawing.
            if (_selectedDrawing == drawing)
                DeselectAll();
            else
                drawing.IsSelected = false;
            bool removed = _drawings.Remove(drawing);
            if (removed)
                NotifyAlertLineRemoved(drawing);
            return removed;
        }

        // Removes every drawing currently marked IsSelected (called by the cross-pane
        // Delete hotkey so Ctrl+clicked multi-selections all go in one keystroke).
        public int RemoveAllSelected()
        {
            // A snapshot is taken first because the loop removes from _drawings.
            var toRemove = _drawings.Where(d => d.IsSelected).ToList();
            if (toRemove.Count == 0) return 0;
            // DeselectAll is used only when the primary selection is among the victims, so
            // DrawingDeselected fires at most once.
            if (_selectedDrawing != null && toRemove.Contains(_selectedDrawing))
                DeselectAll();
            foreach (var d in toRemove)
            {
                d.IsSelected = false;
                if (_drawings.Remove(d))
                    NotifyAlertLineRemoved(d);
            }
            return toRemove.Count;
        }
        /// <summary>
        /// Removes the most recently added drawing, which is also the topmost. It returns false on
        /// an empty list.
        /// </summary>
        public bool RemoveLast() { if (_drawings.Count == 0) return false; var last = _drawings[^1]; if (last == _selectedDrawing) DeselectAll(); _drawings.RemoveAt(_drawings.Count - 1); NotifyAlertLineRemoved(last); return true; }

        /// <summary>
        /// Adds a drawing programmatically and captures its timestamp anchors right
        /// away so the drawing stays glued to the candle under its coordinate.
        /// </summary>
        public void AddDrawing(DrawingObject drawing)
        {
            _drawings.Add(drawing);

            // Skip anchor capture while a bulk-reload is in flight; the caller
            // is responsible for invoking CaptureAnchorsForAll() once at the
            // end of the reload.
            if (IsLoadingFromPersistence) return;

            CaptureAnchorsFor(drawing);
        }

        /// <summary>
        /// Every AlertLine is detached in one step. Each alert id is reported once even if several
        /// lines share it.
        /// </summary>
        public void ClearAll()
        {
            // Snapshot the AlertIds carried by AlertLine instances BEFORE the
            // collection is gone, so AlertLineRemoved can be raised for each.
            var alertIds = _drawings
                .OfType<AlertLine>()
                .Where(line => line.AlertId != 0)
                .Select(line => line.AlertId)
                .Distinct()
                .ToList();

            DeselectAll();
            // The events are raised after the clear, so handlers observe an empty collection.
            _drawings.Clear();

            foreach (var id in alertIds)
                AlertLineRemoved?.Invoke(id);
        }

        private void NotifyAlertLineRemoved(DrawingObject drawing)
        {
            if (drawing is AlertLine alertLine && alertLine.AlertId > 0)
                AlertLineRemoved?.Invoke(alertLine.AlertId);
        }

        private void CaptureAnchorsFor(DrawingObject drawing)
        {
            var candles = CandlesProvider?.Invoke();
            // With no provider or no candles, the anchors are left as they were rather than being
            // reset.
            if (candles == null || candles.Count == 0) return;
            drawing.CaptureTimeAnchors(candles);
        }

        /// <summary>
        /// Call this from the host when the chart candle collection has been
        /// rebuilt so every drawing re-derives its integer anchors from the new
        /// candle set.
        /// </summary>
        public void RealignAllToCandles(IReadOnlyList<Candle> candles)
        {
            // An empty candle set is ignored so that drawings keep their indices instead of
            // collapsing onto nothing.
            if (candles == null || candles.Count == 0) return;
            foreach (var d in _drawings)
                d.RealignToCandles(candles);
        }

        public void CaptureAnchorsForAll()
        {
            var candles = CandlesProvider?.Invoke();
            if (candles == null || candles.Count == 0) return;
            foreach (var d in _drawings)
                d.CaptureTimeAnchors(candles);
        }

        /// <summary>
        /// Convenience wrapper for the pointer-release after a move/resize —
        /// recaptures the anchor for the currently selected drawing.
        /// </summary>
        public void CaptureAnchorsForSelected()
        {
            if (_selectedDrawing != null)
                CaptureAnchorsFor(_selectedDrawing);
        }

        /// <summary>
        /// Returns the handle under the pointer or an empty string. Distances are in pixels with an
        /// 8 px radius. The start point is tested first, so it wins when endpoints overlap.
        /// </summary>
        private static string GetHandle(Point px, DrawingObject d, ChartViewport vp, double w, double h)
        {
            double threshold = 8;
            switch (d)
            {
                case FibonacciRetracements fr:
                    if (Dist(px, vp.IndexToX(fr.StartIndex, w), vp.PriceToY(fr.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(fr.EndIndex, w), vp.PriceToY(fr.EndPrice, h)) < threshold) return "end"; break;
                case FibonacciFan ff:
                    if (Dist(px, vp.IndexToX(ff.StartIndex, w), vp.PriceToY(ff.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(ff.EndIndex, w), vp.PriceToY(ff.EndPrice, h)) < threshold) return "end"; break;
                case FibonacciProjection fp:
                    if (Dist(px, vp.IndexToX(fp.StartIndex, w), vp.PriceToY(fp.StartPrice, h)) < threshold) return "start";
                    // For three-point tools the End fields are the middle point and the Third
                    // fields are the end. This matches ApplyDrag.
                    if (Dist(px, vp.IndexToX(fp.EndIndex, w), vp.PriceToY(fp.EndPrice, h)) < threshold) return "middle";
                    if (Dist(px, vp.IndexToX(fp.ThirdIndex, w), vp.PriceToY(fp.ThirdPrice, h)) < threshold) return "end"; break;
                case FibonacciChannel fc:
                    if (Dist(px, vp.IndexToX(fc.StartIndex, w), vp.PriceToY(fc.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(fc.EndIndex, w), vp.PriceToY(fc.EndPrice, h)) < threshold) return "middle";
                    if (Dist(px, vp.IndexToX(fc.ThirdIndex, w), vp.PriceToY(fc.ThirdPrice, h)) < threshold) return "end"; break;
                case TrendLine tl:
                    if (Dist(px, vp.IndexToX(tl.StartIndex, w), vp.PriceToY(tl.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(tl.EndIndex, w), vp.PriceToY(tl.EndPrice, h)) < threshold) return "end"; break;
                case RayLine rl:
                    if (Dist(px, vp.IndexToX(rl.StartIndex, w), vp.PriceToY(rl.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(rl.EndIndex, w), vp.PriceToY(rl.EndPrice, h)) < threshold) return "end"; break;
                case RectangleDrawing rc:
                    if (Dist(px, vp.IndexToX(rc.StartIndex, w), vp.PriceToY(rc.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(rc.EndIndex, w), vp.PriceToY(rc.EndPrice, h)) < threshold) return "end"; break;
                case EllipseDrawing el:
                    if (Dist(px, vp.IndexToX(el.StartIndex, w), vp.PriceToY(el.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(el.EndIndex, w), vp.PriceToY(el.EndPrice, h)) < threshold) return "end"; break;
                case AdvancedTwoPointDrawing ad:
                    if (Dist(px, vp.IndexToX(ad.StartIndex, w), vp.PriceToY(ad.StartPrice, h)) < threshold) return "start";
                    if (Dist(px, vp.IndexToX(ad.EndIndex, w), vp.PriceToY(ad.EndPrice, h)) < threshold) return "end"; break;
                case TextLabel tl:
                    // Text label supports move (body) and resize handles.
                    if (Dist(px, vp.IndexToX(tl.BarIndex, w), vp.PriceToY(tl.Price, h)) < threshold)
                        return "body";
                    if (tl.HitTestResizeHandle(px, vp, w, h))
                        return "resize";
                    break;
                case FreeHandDrawing fh:
                    if (fh.HitTest(px, vp, w, h))
                        return "body";
                    break;
            }
            return "";
        }

        /// <summary>
        /// The X delta is rounded to whole bars because indices are integers. A move of 0.8 bars
        /// shifts by 1, and one of 0.4 shifts by 0. The price delta is applied exactly.
        /// </summary>
        private void ApplyDrag(DrawingObject d, string handle, double dx, double dy)
        {
            int dix = (int)Math.Round(dx);
            switch (d)
            {
                case FibonacciRetracements fr:
                    if (handle == "start") { fr.StartIndex += dix; fr.StartPrice += dy; }
                    else if (handle == "end") { fr.EndIndex += dix; fr.EndPrice += dy; }
                    else { fr.StartIndex += dix; fr.EndIndex += dix; fr.StartPrice += dy; fr.EndPrice += dy; }
                    break;
                case FibonacciFan ff:
                    if (handle == "start") { ff.StartIndex += dix; ff.StartPrice += dy; }
                    else if (handle == "end") { ff.EndIndex += dix; ff.EndPrice += dy; }
                    else { ff.StartIndex += dix; ff.EndIndex += dix; ff.StartPrice += dy; ff.EndPrice += dy; }
                    break;
                case FibonacciProjection fp:
                    if (handle == "start") { fp.StartIndex += dix; fp.StartPrice += dy; }
                    else if (handle == "middle") { fp.EndIndex += dix; fp.EndPrice += dy; }
                    else if (handle == "end") { fp.ThirdIndex += dix; fp.ThirdPrice += dy; }
                    else { fp.StartIndex += dix; fp.EndIndex += dix; fp.ThirdIndex += dix; fp.StartPrice += dy; fp.EndPrice += dy; fp.ThirdPrice += dy; }
                    break;
                case FibonacciChannel fc:
                    if (handle == "start") { fc.StartIndex += dix; fc.StartPrice += dy; }
                    else if (handle == "middle") { fc.EndIndex += dix; fc.EndPrice += dy; }
                    else if (handle == "end") { fc.ThirdIndex += dix; fc.ThirdPrice += dy; }
                    else { fc.StartIndex += dix; fc.EndIndex += dix; fc.ThirdIndex += dix; fc.StartPrice += dy; fc.EndPrice += dy; fc.ThirdPrice += dy; }
                    break;
                case TrendLine tl:
                    if (handle == "start") { tl.StartIndex += dix; tl.StartPrice += dy; }
                    else if (handle == "end") { tl.EndIndex += dix; tl.EndPrice += dy; }
                    else { tl.StartIndex += dix; tl.EndIndex += dix; tl.StartPrice += dy; tl.EndPrice += dy; }
                    break;
                case RayLine rl:
                    if (handle == "start") { rl.StartIndex += dix; rl.StartPrice += dy; }
                    else if (handle == "end") { rl.EndIndex += dix; rl.EndPrice += dy; }
                    else { rl.StartIndex += dix; rl.EndIndex += dix; rl.StartPrice += dy; rl.EndPrice += dy; }
                    break;
                case RectangleDrawing rc:
                    if (handle == "start") { rc.StartIndex += dix; rc.StartPrice += dy; }
                    else if (handle == "end") { rc.EndIndex += dix; rc.EndPrice += dy; }
                    else { rc.StartIndex += dix; rc.EndIndex += dix; rc.StartPrice += dy; rc.EndPrice += dy; }
                    break;
                case EllipseDrawing el:
                    if (handle == "start") { el.StartIndex += dix; el.StartPrice += dy; }
                    else if (handle == "end") { el.EndIndex += dix; el.EndPrice += dy; }
                    else { el.StartIndex += dix; el.EndIndex += dix; el.StartPrice += dy; el.EndPrice += dy; }
                    break;
                case AdvancedTwoPointDrawing ad:
                    if (handle == "start") { ad.StartIndex += dix; ad.StartPrice += dy; }
                    else if (handle == "end") { ad.EndIndex += dix; ad.EndPrice += dy; }
                    else { ad.StartIndex += dix; ad.EndIndex += dix; ad.StartPrice += dy; ad.EndPrice += dy; }
                    break;
                // This case stays ahead of HorizontalLine because switch patterns take the first
                // matching case.
                case AlertLine al: al.Price += dy; break; // Alert line drag → price updated
                case HorizontalLine hl: hl.Price += dy; break;
                case VerticalLine vl: vl.BarIndex += dix; break;
                case ChartMarkerLine cl: cl.BarIndex += dix; break;
                case TextLabel tl:
                    // "body" drag moves the anchor; "resize" scales FontSize
                    // up/down with vertical motion.
                    if (handle == "body")
                    {
                        tl.BarIndex += dix;
                        tl.Price += dy;
                    }
                    else if (handle == "resize")
                    {
                        const double minFont = 6.0, maxFont = 72.0;
                        // Scale: every 2 px of drag = 1pt of font-size change.
                        tl.FontSize = Math.Max(minFont, Math.Min(maxFont, tl.FontSize + (dy * _dragPixelsPerPrice * 0.5)));
                    }
                    break;
                case FreeHandDrawing fh:
                    fh.MoveBy(dix, dy);
                    break;
            }
        }

        /// <summary>
        /// Euclidean distance in pixels between the pointer and a point.
        /// </summary>
        private static double Dist(Point p, double x, double y) { return Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y)); }
    }
}
