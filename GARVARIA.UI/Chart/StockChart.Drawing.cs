/*
 * Draws the overlay layers of a price chart onto an Avalonia DrawingContext: trade-history
 * markers, day separators, a last-price line, volume bars, Darvas boxes, and position/order lines
 * with drag previews and hover tooltips. Each draw method clamps the viewport's
 * StartIndex/EndIndex to the Candles list and maps candle indices and prices to pixels through
 * _viewport.IndexToX and PriceToY, so every coordinate depends on chartRect and theme.YScaleWidth.
 * Trade history resolves times to candles through FindCandleIndexByTime, a binary search over
 * Unix-millisecond candle times. Darvas boxes are computed once per candle count and cached in
 * _darvasBoxCache. Position lines are copied out under _positionLinesLock, so drawing works on a
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Control
{
   /// <summary>
   /// Resolves each trade's open and close candle, then draws one diamond at the entry for an open
   /// position, or a dotted line from entry to exit plus a diamond at each visible end for a closed
   /// trade.
   /// </summary>
   private void DrawTradeHistory(DrawingContext context, Rect chartRect)
   {
      if (_tradeHistoryItems.Count == 0 || Candles.Count == 0)
         return;

      var theme = ChartTheme ?? ChartTheme.Dark;
      // The visibility tests below treat endIndex as inclusive.
      int startIndex = Math.Max(0, _viewport.StartIndex);
      int endIndex = Math.Min(Candles.Count, _viewport.EndIndex);
      var blueBrush = new SolidColorBrush(Color.Parse("#3C7FFF"));
      var redBrush = new SolidColorBrush(Color.Parse("#E04030"));
      var outlinePen = new Pen(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), 0.8);
      var linePen = new Pen(new SolidColorBrush(Color.FromArgb(150, (byte)210, (byte)210, (byte)210)), 1) { DashStyle = new DashStyle(new double[] { 1, 2 }, 0) };
      // Marker half-size is 30% of bar spacing clamped to 3..6 px, e.g. spacing 8 gives 2.4,
      // raised to 3; spacing 15 gives 4.5; spacing 30 gives 9, cut to 6.
      double halfSize = Math.Clamp(_viewport.BarSpacing * 0.3, 3, 6);

      foreach (var item in _tradeHistoryItems)
      {
         // A non-default OpenTime or a present CloseTime wins over the stored index; a time
         // earlier than the first candle resolves to -1.
         int openIdx = item.OpenTime != default ? FindCandleIndexByTime(item.OpenTime) : item.OpenCandleIndex;
         int closeIdx = item.CloseTime.HasValue ? FindCandleIndexByTime(item.CloseTime.Value) : item.CloseCandleIndex;

         if (item.IsOpenPosition)
         {
            // Because startIndex is never negative, an unresolved entry index of -1 also fails
            // this test and is skipped.
            if (openIdx < startIndex || openIdx > endIndex)
               continue;

            double openX = _viewport.IndexToX(openIdx, chartRect.Width, theme.YScaleWidth);
            double openY = _viewport.PriceToY(item.OpenPrice, chartRect.Height);
            DrawTradeMarker(context, openX, openY, halfSize, item.IsBuy ? blueBrush : redBrush, outlinePen);
         }
         else
         {
            // A closed trade needs both ends resolved before anything is drawn.
            if (openIdx < 0 || closeIdx < 0)
               continue;
            // Only a trade lying wholly left or wholly right of the viewport is skipped, so one
            // that spans the visible range still draws its line across it.
            if (closeIdx < startIndex && openIdx < startIndex)
               continue;
            if (openIdx > endIndex && closeIdx > endIndex)
               continue;

            double openX = _viewport.IndexToX(openIdx, chartRect.Width, theme.YScaleWidth);
            double openY = _viewport.PriceToY(item.OpenPrice, chartRect.Height);
            double closeX = _viewport.IndexToX(closeIdx, chartRect.Width, theme.YScaleWidth);
            double closeY = _viewport.PriceToY(item.ClosePrice, chartRect.Height);

            // The line is drawn even when one end lies off-screen, so the visible part of the
            // segment still shows.
            context.DrawLine(linePen, new Point(openX, openY), new Point(closeX, closeY));

            if (openIdx >= startIndex && openIdx <= endIndex)
               DrawTradeMarker(context, openX, openY, halfSize, item.IsBuy ? blueBrush : redBrush, outlinePen);

            // The exit marker swaps colours: closing a buy is drawn red, closing a sell blue.
            if (closeIdx >= startIndex && closeIdx <= endIndex)
               DrawTradeMarker(context, closeX, closeY, halfSize, item.IsBuy ? redBrush : blueBrush, outlinePen);
         }
      }
   }

   /// <summary>
   /// Builds a closed diamond whose vertices lie half pixels above, right of, below and left of
   /// (cx, cy), then fills and outlines it; a new geometry is built on every call.
   /// </summary>
   private static void DrawTradeMarker(DrawingContext context, double cx, double cy, double half,
      IBrush fill, Pen outline)
   {
      var geo = new StreamGeometry();
      using (var ctx = geo.Open())
      {
         ctx.BeginFigure(new Point(cx, cy - half), isFilled: true);
         ctx.LineTo(new Point(cx + half, cy));
         ctx.LineTo(new Point(cx, cy + half));
         ctx.LineTo(new Point(cx - half, cy));
         ctx.EndFigure(isClosed: true);
      }

      context.DrawGeometry(fill, outline, geo);
   }
   /// <summary>
   /// Returns the index of the last candle whose Time is at or before dateTime, or -1 when there is
   /// none. Candles must be sorted ascending by Time. Example with times 1000, 2000, 3000 and
   /// target 2500: mid 1 matches, so result is 1 and low is 2; mid 2 is too late, so high is 1; the
   /// loop ends and 1 is returned. A target of 500 returns -1.
   /// </summary>
   public int FindCandleIndexByTime(DateTime dateTime)
   {
      if (Candles.Count == 0)
         return -1;

      // ToUniversalTime treats Local and Unspecified kinds as local time before the conversion to
      // Unix milliseconds.
      long targetMs = new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();

      int low = 0;
      int high = Candles.Count - 1;
      int result = -1;

      while (low <= high)
      {
         int mid = (low + high) / 2;
         // Continuing right after a match makes equal times resolve to the highest index.
         if (Candles[mid].Time <= targetMs)
         {
            result = mid;
            low = mid + 1;
         }
         else
         {
            high = mid - 1;
         }
      }

      return result;
   }

   /// <summary>
   /// Draws a dashed vertical line at the first candle of each new UTC calendar day.
   /// </summary>
   private void DrawPeriodSeparators(DrawingContext context, Rect chartRect, ChartTheme theme)
   {
      if (Candles.Count < 2) return;
      // Starting at index 1 guarantees the previous candle exists, so a day change right at the
      // left edge is still detected.
      int startIndex = Math.Max(1, _viewport.StartIndex);
      int endIndex = Math.Min(Candles.Count, _viewport.EndIndex);
      if (endIndex <= startIndex) return;

      var gridColor = theme.GridColor;
      var separatorPen = new Pen(new SolidColorBrush(Color.FromArgb(120, gridColor.R, gridColor.G, gridColor.B)), 1) { DashStyle = new DashStyle(new double[] { 2, 3 }, 0) };

      // prevDate is seeded from the candle just before the first visible one.
      var prevDate = DateTimeOffset.FromUnixTimeMilliseconds(Candles[startIndex - 1].Time).UtcDateTime.Date;

      for (int i = startIndex; i < endIndex; i++)
      {
         var currentDate = DateTimeOffset.FromUnixTimeMilliseconds(Candles[i].Time).UtcDateTime.Date;
         if (currentDate != prevDate)
         {
            double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
            // A separator outside the chart's horizontal bounds is not drawn, but prevDate still
            // advances past it.
            if (x >= chartRect.Left && x <= chartRect.Right)
            {
               context.DrawLine(separatorPen, new Point(x, chartRect.Top), new Point(x, chartRect.Bottom));
            }
            prevDate = currentDate;
         }
      }
   }

   /// <summary>
   /// Draws a dashed horizontal line across the chart at the last candle's Close, in the scale text
   /// colour at alpha 180, and nothing when that price is off the visible range.
   /// </summary>
   private void DrawLastPriceLine(DrawingContext context, Rect chartRect, Rect yScaleRect, ChartTheme theme)
   {
      if (Candles.Count == 0) return;
      var lastCandle = Candles[Candles.Count - 1];
      double lastPrice = lastCandle.Close;

      double y = _viewport.PriceToY(lastPrice, chartRect.Height);
      if (y < chartRect.Top || y > chartRect.Bottom) return;

      var textColor = theme.ScaleTextColor;
      var priceLinePen = new Pen(new SolidColorBrush(Color.FromArgb(180, textColor.R, textColor.G, textColor.B)), 1) { DashStyle = new DashStyle(new double[] { 4, 4 }, 0) };

      context.DrawLine(priceLinePen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));
   }

   /// <summary>
   /// Draws bars in the bottom quarter of the chart, scaled to the largest visible value. Real
   /// Volume is used when any visible candle has a positive volume; otherwise the High-Low spread
   /// stands in, unless _showRealVolumes is set.
   /// </summary>
   private void DrawTickVolumes(DrawingContext context, Rect chartRect, ChartTheme theme)
   {
      if (Candles.Count == 0)
         return;

      int startIndex = Math.Max(0, _viewport.StartIndex);
      int endIndex = Math.Min(Candles.Count, _viewport.EndIndex);
      if (endIndex <= startIndex)
         return;

      // Check if real volumes are available (any non-zero Volume in viewport)
      bool hasRealVolumes = false;
      double maxValue = 0;

      for (int i = startIndex; i < endIndex; i++)
      {
         double vol = Candles[i].Volume;
         if (vol > 0)
            hasRealVolumes = true;
         if (vol > maxValue)
            maxValue = vol;
      }

      if (!hasRealVolumes)
      {
         if (_showRealVolumes)
            return; // User wants real volumes only — skip if unavailable
         // Fallback: High-Low spread as volume proxy
         maxValue = 0;
         for (int i = startIndex; i < endIndex; i++)
         {
            double spread = Candles[i].High - Candles[i].Low;
            if (spread > maxValue)
               maxValue = spread;
         }
      }

      // With neither volume nor spread present, there is nothing to scale against, so nothing is
      // drawn.
      if (maxValue <= 0)
         return;

      // Example: height 400 gives a 100 px band; volume 50 against a visible maximum of 200 gives
      // a 25 px bar; any bar shorter than 1 px is raised to 1.
      double scaleHeight = chartRect.Height * 0.25;
      double bottomY = chartRect.Bottom;
      double barSpacing = _viewport.BarSpacing;
      // Bars take 30% of bar spacing but are never narrower than 1 px.
      double barWidth = Math.Max(1, barSpacing * 0.3);
      double halfBar = barWidth / 2;

      var upBrush = new SolidColorBrush(Color.FromArgb(100, 38, 166, 154));
      var downBrush = new SolidColorBrush(Color.FromArgb(100, 239, 83, 80));

      for (int i = startIndex; i < endIndex; i++)
      {
         var candle = Candles[i];
         double volume = hasRealVolumes ? candle.Volume : (candle.High - candle.Low);
         

         // In volume mode a candle with zero volume is skipped; in spread mode a candle with zero
         // range is skipped.
         if (volume <= 0)
            continue;

         double x = _viewport.IndexToX(i, chartRect.Width, theme.YScaleWidth);
         double barHeight = (volume / maxValue) * scaleHeight;
         if (barHeight < 1)
            barHeight = 1;

         double barTop = bottomY - barHeight;
         // A flat candle (Close equal to Open) counts as up.
         var brush = candle.Close >= candle.Open ? upBrush : downBrush;
         var rect = new Rect(x - halfBar, barTop, barWidth, barHeight);
         context.DrawRectangle(brush, null, rect);
      }
   }

   /// <summary>
   /// Scans the candles once and returns boxes as (startIdx, endIdx, top, bottom, isActive). Boxes
   /// are appended in scan order and never overlap, so both startIdx and endIdx ascend, which the
   /// binary search in DrawDarvasBoxes relies on. Fewer than 10 candles give an empty list, and
   /// that result is cached too.
   /// </summary>
   private List<(int startIdx, int endIdx, double top, double bottom, bool isActive)> GetDarvasBoxes()
   {
      // The cache is keyed on the candle count; SetCandles and UpdateLastCandle clear it, so a
      // change to the forming candle rebuilds the boxes too.
      if (_darvasBoxCache != null && _darvasCacheCandleCount == Candles.Count)
         return _darvasBoxCache;

      var boxes = new List<(int startIdx, int endIdx, double top, double bottom, bool isActive)>();
      if (Candles.Count < 10)
      {
         _darvasBoxCache = boxes;
         _darvasCacheCandleCount = Candles.Count;
         return boxes;
      }

      double currentTop = 0, currentBottom = double.MaxValue;
      int currentStart = 0;
      bool isTracking = false;
      int barsSinceBreakout = 0;

      // Starting at 5 makes the five-candle look-back valid. A box opens on a candle whose High is
      // strictly above each of the five before it, with that candle's High and Low as top and
      // bottom; e.g. highs 10, 11, 12, 11, 12, 13 open a box at index 5 with top 13.
      for (int i = 5; i < Candles.Count; i++)
      {
         if (!isTracking)
         {
            bool isHigh = true;
            for (int k = 1; k <= 5; k++)
            {
               if (Candles[i].High <= Candles[i - k].High) { isHigh = false; break; }
            }

            if (isHigh)
            {
               currentTop = Candles[i].High;
               currentBottom = Candles[i].Low;
               currentStart = i;
               isTracking = true;
               barsSinceBreakout = 0;
            }
         }
         else
         {
            bool breakoutHigh = Candles[i].High > currentTop;
            bool breakoutLow = Candles[i].Low < currentBottom;

            // A higher high ends the current box on the previous candle and opens a new one on
            // this candle, so boxes chain upward without a gap.
            if (breakoutHigh)
            {
               boxes.Add((currentStart, i - 1, currentTop, currentBottom, true));
               currentTop = Candles[i].High;
               currentBottom = Candles[i].Low;
               currentStart = i;
               barsSinceBreakout = 0;
            }
            else if (breakoutLow && barsSinceBreakout < 3)
            {
               // A break below within three bars of the box's last change lowers the bottom and
               // resets the counter, so a young box widens downward.
               currentBottom = Candles[i].Low;
               barsSinceBreakout = 0;
            }
            else
            {
               // Counts candles since the box last changed.
               barsSinceBreakout++;
            }

            // A break below a box that has held for three or more bars closes it on this candle.
            if (breakoutLow && barsSinceBreakout >= 3)
            {
               // Example: a box changes at index 10 and candles 11 to 13 stay inside, so the
               // counter reaches 3; a lower low at 14 falls to the else branch, the counter
               // becomes 4, and box (10, 14) is closed. A new box then needs a fresh five-candle
               // high.
               boxes.Add((currentStart, i, currentTop, currentBottom, true));
               isTracking = false;
               currentTop = 0;
               currentBottom = double.MaxValue;
            }
         }
      }

      if (isTracking)
      {
         // The box still being tracked at the end runs to the last candle and is the one given
         // isActive false.
         boxes.Add((currentStart, Candles.Count - 1, currentTop, currentBottom, false));
      }

      _darvasBoxCache = boxes;
      _darvasCacheCandleCount = Candles.Count;
      return boxes;
   }

   /// <summary>
   /// Draws the cached boxes that overlap the viewport as filled rectangles with coloured top and
   /// bottom edges and optional price labels. Pens and brushes are created lazily on first use.
   /// </summary>
   private void DrawDarvasBoxes(DrawingContext context, Rect chartRect)
   {
      if (Candles.Count < 10) return;

      if (_darvasTopPen == null)
         InitializeCachedRenderResources();

      var theme = ChartTheme ?? ChartTheme.Dark;
      int startIndex = Math.Max(0, _viewport.StartIndex);
      int endIndex = Math.Min(Candles.Count, _viewport.EndIndex);

      var boxes = GetDarvasBoxes();
      if (boxes.Count == 0) return;
      // Finds the first box whose endIdx reaches startIndex. The default of boxes.Count means
      // nothing is drawn when every box ends earlier; e.g. endIdx 20, 40, 60 with startIndex 45
      // gives 2.
      int lo = 0, hi = boxes.Count - 1, firstRelevant = boxes.Count;
      while (lo <= hi)
      {
         int mid = (lo + hi) >> 1;
         if (boxes[mid].endIdx >= startIndex) { firstRelevant = mid; hi = mid - 1; }
         else lo = mid + 1;
      }

      var topPen = _darvasTopPen!;
      var bottomPen = _darvasBottomPen!;
      var borderPen = _darvasBorderPen!;
      var fillBrush = _darvasFillBrush!;
      var topBrush = _darvasTopBrush!;
      var bottomBrush = _darvasBottomBrush!;
      // Half a bar spacing on each side makes the box enclose the bodies of its outer candles.
      double overhang = _viewport.BarSpacing * 0.5;
      double minWidthForText = 40;

      for (int b = firstRelevant; b < boxes.Count; b++)
      {
         var box = boxes[b];
         // Because startIdx ascends, the first box starting past the viewport ends the loop.
         if (box.startIdx > endIndex) break;

         int visibleStart = Math.Max(box.startIdx, startIndex);
         int visibleEnd = Math.Min(box.endIdx, endIndex);
         
         double x1 = _viewport.IndexToX(visibleStart, chartRect.Width, theme.YScaleWidth) - overhang;
         double x2 = _viewport.IndexToX(visibleEnd, chartRect.Width, theme.YScaleWidth) + overhang;
         
         // Price to Y is flipped, so Top Price maps to smaller Y, Bottom Price to larger Y
         double yTop = _viewport.PriceToY(box.top, chartRect.Height);
         double yBottom = _viewport.PriceToY(box.bottom, chartRect.Height);

         // Clip coordinates to chartRect
         x1 = Math.Max(x1, chartRect.Left);
         x2 = Math.Min(x2, chartRect.Right);
         yTop = Math.Max(yTop, chartRect.Top);
         yBottom = Math.Min(yBottom, chartRect.Bottom);

         // A box wholly above or below the visible price range collapses to zero height after
         // clipping and is skipped.
         if (x2 <= x1 || yBottom <= yTop) continue;

         var rect = new Rect(x1, yTop, x2 - x1, yBottom - yTop);

         context.DrawRectangle(fillBrush, borderPen, rect);
         
         context.DrawLine(topPen, new Point(x1, yTop), new Point(x2, yTop));
         context.DrawLine(bottomPen, new Point(x1, yBottom), new Point(x2, yBottom));
         
         // Labels need a clipped width of at least 40 px and a left edge more than 60 px from the
         // right edge. Prices use two decimals in invariant culture whatever the instrument.
         if (x2 - x1 >= minWidthForText && x1 >= chartRect.Left && x1 < chartRect.Right - 60)
         {
            var topText = new FormattedText($"▲ {box.top:F2}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, topBrush);
            context.DrawText(topText, new Point(x1 + 4, yTop + 2));
            
            var bottomText = new FormattedText($"▼ {box.bottom:F2}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, bottomBrush);
            context.DrawText(bottomText, new Point(x1 + 4, yBottom - 14));
         }
      }
   }
   /// <summary>
   /// Draws order and position lines from a snapshot: first the drag preview, then every stored
   /// line, dimming those being dragged, and last any hover tooltip.
   /// </summary>
   private void DrawPositionLines(DrawingContext context, Rect chartRect, Rect yScaleRect)
   {
      if (!ShowPositionLines)
         return;

      List<PositionOverlayLine> local;
      lock (_positionLinesLock)
      {
         if (_positionLines.Count == 0) return;
         // Copying under the lock lets other threads change _positionLines while this frame draws.
         local = _positionLines.ToList();
      }

      // Draw dragged preview line if dragging
      if (_isPositionLineDragging && _draggedPositionLine != null && _positionLineDragActivated)
      {
         double y = _viewport.PriceToY(_draggedPositionLinePrice, chartRect.Height);
         // A 10 px margin lets a line just outside the chart still be drawn.
         if (y >= chartRect.Top - 10 && y <= chartRect.Bottom + 10)
         {
            bool isEntry = _draggedPositionLine.LineType == PositionOverlayLineType.EntryPrice;
            var previewColor = Color.Parse(_draggedPositionLine.ColorHex);
            string previewLabel;
            IBrush textBrush = Brushes.White;

            // A dragged pending-order entry keeps its own colour and shows only the target price.
            if (isEntry && _draggedPositionLine.IsPendingOrder)
            {
               previewLabel = $"→ {FormatPrice(_draggedPositionLinePrice)}";
            }
            else if (isEntry)
            {
               // Dragging an open position's entry previews a TP or SL by direction: a buy at 100
               // dragged to 102 gives diff +2 and a green TP; a sell dragged the same way gives
               // red SL; a diff of 0 counts as SL.
               var diff = _draggedPositionLinePrice - _draggedPositionLineOriginalPrice;
               bool isProfitable = (_draggedPositionLine.IsBuy && diff > 0) || (!_draggedPositionLine.IsBuy && diff < 0);
               previewColor = isProfitable ? Color.Parse("#26A69A") : Color.Parse("#EF5350");
               previewLabel = isProfitable ? $"TP {FormatPrice(_draggedPositionLinePrice)}" : $"SL {FormatPrice(_draggedPositionLinePrice)}";
            }
            else
            {
               string kind = _draggedPositionLine.LineType == PositionOverlayLineType.TakeProfit ? "TP" : "SL";
               previewLabel = $"{kind} {FormatPrice(_draggedPositionLinePrice)}";
            }

            var previewPen = new Pen(new SolidColorBrush(previewColor), 1.2, DashStyle.Dash);
            context.DrawLine(previewPen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));

            var previewText = new FormattedText(previewLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, textBrush);
            var previewBrush = new SolidColorBrush(previewColor);
            // The label box is 16 px tall, centred on the line, with its right edge 4 px inside
            // the chart.
            var previewRect = new Rect(chartRect.Right - previewText.Width - 12, y - 8, previewText.Width + 8, 16);
            context.DrawRectangle(previewBrush, null, previewRect, 2, 2);
            context.DrawText(previewText, new Point(previewRect.Left + 4, previewRect.Top + (previewRect.Height - previewText.Height) / 2));

            // Move the linked TP/SL lines along with a dragged pending order
            if (isEntry && _draggedPositionLine.IsPendingOrder)
            {
               // Linked TP/SL lines move by the same gap as the entry: entry 100 dragged to 105
               // shows an SL at 95 as 100.
               double gap = _draggedPositionLinePrice - _draggedPositionLineOriginalPrice;
               foreach (var item in local)
               {
                  if (item.Ticket == _draggedPositionLine.Ticket &&
                     (item.LineType == PositionOverlayLineType.StopLoss || item.LineType == PositionOverlayLineType.TakeProfit))
                  {
                     double tpPrice = item.Price + gap;
                     double tpY = _viewport.PriceToY(tpPrice, chartRect.Height);
                     if (tpY >= chartRect.Top - 10 && tpY <= chartRect.Bottom + 10)
                     {
                        Color tpColor = Color.Parse(item.ColorHex);
                        var tpPen = new Pen(new SolidColorBrush(tpColor), 1.2, DashStyle.Dash);
                        context.DrawLine(tpPen, new Point(chartRect.Left, tpY), new Point(chartRect.Right, tpY));

                        string tpLabel = $"{(item.LineType == PositionOverlayLineType.TakeProfit ? "TP" : "SL")} {FormatPrice(tpPrice)}";
                        var tpTextLabel = new FormattedText(tpLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, Brushes.White);
                        var tpPattern = new Rect(chartRect.Right - tpTextLabel.Width - 12, tpY - 8, tpTextLabel.Width + 8, 16);
                        context.DrawRectangle(new SolidColorBrush(tpColor), null, tpPattern, 2, 2);
                        context.DrawText(tpTextLabel, new Point(tpPattern.Left + 4, tpPattern.Top + (tpPattern.Height - tpTextLabel.Height) / 2));
                     }
                  }
               }
            }
         }
      }

      foreach (var item in local)
      {
         // Dim the line being dragged while its preview is shown
         bool shouldHide = _isPositionLineDragging && _draggedPositionLine != null
                          && _positionLineDragActivated
                          && item.Ticket == _draggedPositionLine.Ticket
                          && item.LineType == _draggedPositionLine.LineType
                          && _draggedPositionLine.LineType != PositionOverlayLineType.None;
         
         // For pending orders, dim associated TP / SL lines too
         bool hideLinkedTpSl = _isPositionLineDragging && _draggedPositionLine != null
                              && _positionLineDragActivated
                              && _draggedPositionLine.IsPendingOrder
                              && _draggedPositionLine.LineType == PositionOverlayLineType.EntryPrice
                              && item.Ticket == _draggedPositionLine.Ticket
                              && (item.LineType == PositionOverlayLineType.StopLoss || item.LineType == PositionOverlayLineType.TakeProfit);

         double y = _viewport.PriceToY(item.Price, chartRect.Height);
         if (y < chartRect.Top - 10 || y > chartRect.Bottom + 10) continue;

         Color lineColor = Color.Parse(item.ColorHex);
         // Dimmed lines use 0.35 opacity, partial lines are multiplied by 0.45, and a dimmed
         // partial line ends at 0.1575.
         double opacity = (shouldHide || hideLinkedTpSl) ? 0.35 : 1.0;
         if (item.IsPartial) opacity *= 0.45;
         var brush = new SolidColorBrush(lineColor, opacity);

         Pen pen;
         if (item.LineType != PositionOverlayLineType.EntryPrice)
         {
            // TP/SL lines are 1.0 px when partial and 0.5 px otherwise; entry lines use 0.9 px.
            // All share the 12-3-4-3 dash pattern.
            pen = new Pen(brush, item.IsPartial ? 1.0 : 0.5) { DashStyle = new DashStyle([12, 3, 4, 3], 0) };
         }
         else
         {
            pen = new Pen(brush, 0.9) { DashStyle = new DashStyle([12, 3, 4, 3], 0) };
         }
         context.DrawLine(pen, new Point(chartRect.Left, y), new Point(chartRect.Right, y));

         if (item.LineType == PositionOverlayLineType.EntryPrice)
         {
            var labelText = new FormattedText(item.Label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, Brushes.White);
            double labelX = chartRect.Left + 6;
            // A buy's entry label sits above its line and a sell's below it.
            double labelY = item.IsBuy ? y - labelText.Height - 2 : y + 2;
            context.DrawText(labelText, new Point(labelX, labelY));
         }

         // TP/SL price label at left edge, above the line
         if (item.LineType == PositionOverlayLineType.StopLoss || item.LineType == PositionOverlayLineType.TakeProfit)
         {
            string tpsl = item.LineType == PositionOverlayLineType.TakeProfit ? "TP" : "SL";
            // A partial TP/SL shows its own Label; others show the kind and the formatted price.
            var tpslText = new FormattedText(item.IsPartial ? item.Label : $"{tpsl} @ {FormatPrice(item.Price)}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10,
               new SolidColorBrush(lineColor, item.IsPartial ? 0.65 : 1.0));
            double tpslX = chartRect.Left + 6;
            double tpslY = y - tpslText.Height - 2;
            context.DrawText(tpslText, new Point(tpslX, tpslY));
         }
      }

      // Draw hovered TP/SL label on top
      var hovered = _hoveredPositionLine;
      if (hovered is { LineType: PositionOverlayLineType.StopLoss or PositionOverlayLineType.TakeProfit })
      {
         // The tooltip is shown only for a hovered SL or TP line while no drag is under way. An
         // exception from the provider is swallowed, and a blank result draws nothing.
         if (PositionLineHoverInfoProvider != null && !_isPositionLineDragging)
         {
            string? provider = null;
            try { provider = PositionLineHoverInfoProvider(hovered.Ticket, hovered.LineType, hovered.Price); } catch { }

            if (!string.IsNullOrWhiteSpace(provider))
            {
               double y = _viewport.PriceToY(hovered.Price, chartRect.Height);
               if (y >= chartRect.Top - 10 && y <= chartRect.Bottom + 10)
               {
                  Color lineColor = Color.Parse(hovered.ColorHex);
                  var hoverText = new FormattedText(provider, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 11, Brushes.White);
                  double padX = 8, padY = 4;
                  double bgW = hoverText.Width + padX * 2;
                  double bgH = hoverText.Height + padY * 2;
                  // The tooltip is centred on the pointer but kept two pixels inside the chart
                  // edges; one wider than the chart starts at its left edge.
                  double bgX = Math.Clamp(_hoveredPointerPos.X - bgW / 2, chartRect.Left + 2, Math.Max(chartRect.Left + 2, chartRect.Right - bgW - 2));
                  double bgY = y - bgH - 4;
                  // When the tooltip would cross the chart top, it flips to 4 px below the line.
                  if (bgY < chartRect.Top + 2) bgY = y + 4;

                  var hoverBrush = new SolidColorBrush(lineColor);
                  context.DrawRectangle(hoverBrush, null, new Rect(bgX, bgY, bgW, bgH), 3, 3);
                  context.DrawText(hoverText, new Point(bgX + padX, bgY + padY));
               }
            }
         }
      }
   }
}
