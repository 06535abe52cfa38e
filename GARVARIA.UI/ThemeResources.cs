/*
 * Builds the brushes for a UI theme as static factories that take an IServiceProvider and return
 * the brush as object, with a new brush instance on each call. Each factory first turns the
 * provider into a parent-stack context through CreateContext. Most factories build a brush from
 * constants alone: either a SolidColorBrush with one packed color, or a vertical
 * LinearGradientBrush with two or three stops. The last factories create an empty SolidColorBrush
 * and fill its Color by looking up a named resource through a StaticResourceExtension. That lookup
 * runs in a fixed order: push the brush as parent, set the target property, resolve, clear the
 * target, assign, pop.
 */
using System;
using Avalonia.Styling;
using CompiledAvaloniaXaml;

public partial class ThemeResources
{
    partial class ThemeBrushFactory
    {
        /// <summary>
        /// Every solid-brush factory here follows this pattern. It opens a context, then returns a
        /// new SolidColorBrush whose Color comes from one literal. Because each call allocates a
        /// fresh brush, changing a returned brush does not affect brushes handed out by earlier or
        /// later calls.
        /// </summary>
        public static object CreateSolidBrushOne(global::System.IServiceProvider serviceProvider)
        {
            // The context is built from the provider. In the literal factories the returned color
            // depends only on the constant below and not on anything the provider holds.
            var parentStack = CreateContext(serviceProvider);
            // Color.FromUInt32 reads the constant as one packed ARGB value, with alpha in the
            // highest byte. Editing the number changes the color and its opacity together.
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4291941851u) };
        }

        /// <summary>
        /// The same constant is the 0.4 stop of CreateThreeStopGradientBrushThree. Each use is its
        /// own literal, so editing one leaves the other as it was.
        /// </summary>
        public static object CreateSolidBrushTwo(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294047225u) };
        }

        public static object CreateSolidBrushThree(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4282865001u) };
        }

        /// <summary>
        /// The same constant is the first stop of CreateThreeStopGradientBrushFour. The two are
        /// separate literals and must be edited together if they are meant to stay matched.
        /// </summary>
        public static object CreateSolidBrushFour(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4293060848u) };
        }

        /// <summary>
        /// This constant appears again in CreateSolidBrushNineteen, in the 0.5 stop of
        /// CreateThreeStopGradientBrushOne and in the last stop of
        /// CreateThreeStopGradientBrushFour. No shared field ties these four uses together.
        /// </summary>
        public static object CreateSolidBrushFive(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294507260u) };
        }

        public static object CreateSolidBrushSix(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(606430187u) };
        }

        /// <summary>
        /// Every three-stop factory follows this pattern. It builds a top-to-bottom
        /// LinearGradientBrush and adds stops at offsets 0, a middle offset and 1. Only the colors
        /// and the middle offset differ between these factories.
        /// </summary>
        public static object CreateThreeStopGradientBrushOne(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            // Both points use RelativeUnit.Relative, so they scale with the painted element's
            // bounds. The x stays 0 while y runs from 0 to 1, which means the color changes only
            // down the height and is constant across any row. For a 200-pixel-tall element, offset
            // 0 is the top edge and offset 1 is the bottom edge.
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            // _local refers to the same brush object as _bldr. Stops added through _local end up
            // on the brush that is returned.
            var _local = _bldr;
            // The offset-0 color uses the same constant as CreateSolidBrushEight and the other
            // solid brushes that share it.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294967295u), Offset = 0d });
            // With the middle stop at 0.5, a point at relative y 0.25 gets the color halfway
            // between this stop and the offset-0 stop. On a 200-pixel element that point is 50
            // pixels from the top.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294507260u), Offset = 0.5d });
            // The offset-1 stop fixes the bottom-edge color. Past the last stop the color stays at
            // this value.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293849847u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Same vertical layout as the first gradient, but the middle stop sits at 0.4. This makes
        /// the upper blend shorter than the lower one.
        /// </summary>
        public static object CreateThreeStopGradientBrushTwo(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4280640491u), Offset = 0d });
            // At offset 0.4, a 200-pixel element reaches this color 80 pixels down. A point at
            // relative y 0.2 is halfway between the first two colors. A point at 0.7 is halfway
            // between this stop and the last.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4280110808u), Offset = 0.4d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4280171146u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Uses the same stop offsets as the second gradient (0, 0.4, 1). It starts from the same
        /// constant as the first gradient's top stop.
        /// </summary>
        public static object CreateThreeStopGradientBrushThree(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294967295u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294047225u), Offset = 0.4d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293455347u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// The middle stop sits at 0.6, so the upper blend is the longer one.
        /// </summary>
        public static object CreateThreeStopGradientBrushFour(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293060848u), Offset = 0d });
            // A point at relative y 0.3 gets the color halfway between the offset-0 stop and this
            // stop. On a 200-pixel element that is 60 pixels from the top, and this stop itself
            // lands at 120 pixels.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293784054u), Offset = 0.6d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294507260u), Offset = 1d });
            return _local;
        }

        public static object CreateSolidBrushSeven(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4290822336u) };
        }

        /// <summary>
        /// The same constant is returned by CreateSolidBrushThirteen, Twenty, TwentyOne and
        /// ThirtyOne. It is also the offset-0 stop of the first and third three-stop gradients.
        /// Each is a separate brush and a separate literal.
        /// </summary>
        public static object CreateSolidBrushEight(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294967295u) };
        }

        public static object CreateSolidBrushNine(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4287137928u) };
        }

        public static object CreateSolidBrushTen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4283782485u) };
        }

        public static object CreateSolidBrushEleven(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4282681599u) };
        }

        /// <summary>
        /// The same constant is the top stop of CreateTwoStopGradientBrushTwo.
        /// </summary>
        public static object CreateSolidBrushTwelve(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4280166970u) };
        }

        /// <summary>
        /// Every two-stop factory uses the same vertical direction as the three-stop ones, but with
        /// only offsets 0 and 1. The color therefore blends in one straight run from top to bottom.
        /// At relative y 0.5 the color is halfway between the two stops.
        /// </summary>
        public static object CreateTwoStopGradientBrushOne(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            // Offset 0 is the top-edge color.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294507002u), Offset = 0d });
            // Offset 1 is the bottom-edge color. The two stops are added in increasing offset
            // order.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293454573u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Its top stop reuses the constant of CreateSolidBrushTwelve.
        /// </summary>
        public static object CreateTwoStopGradientBrushTwo(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4280166970u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4279047456u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Its top stop uses the same constant as the offset-0 stop of
        /// CreateThreeStopGradientBrushFive.
        /// </summary>
        public static object CreateTwoStopGradientBrushThree(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293454056u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4292401368u), Offset = 1d });
            return _local;
        }

        public static object CreateSolidBrushThirteen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294967295u) };
        }

        /// <summary>
        /// The same constant is returned by CreateSolidBrushTwentySeven and is the bottom stop of
        /// CreateTwoStopGradientBrushFive.
        /// </summary>
        public static object CreateSolidBrushFourteen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4281236786u) };
        }

        public static object CreateSolidBrushFifteen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4279592384u) };
        }

        /// <summary>
        /// The same constant is the bottom stop of CreateTwoStopGradientBrushFour.
        /// </summary>
        public static object CreateSolidBrushSixteen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4291176488u) };
        }

        public static object CreateSolidBrushSeventeen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4279046423u) };
        }

        public static object CreateSolidBrushEighteen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4292995327u) };
        }

        /// <summary>
        /// The middle stop sits at 0.3, the smallest middle offset among these gradients. The first
        /// blend covers less than a third of the height.
        /// </summary>
        public static object CreateThreeStopGradientBrushFive(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293454056u), Offset = 0d });
            // On a 200-pixel element this stop lands 60 pixels down. A point at relative y 0.15,
            // which is 30 pixels, is halfway between the first two colors. Everything from 0.3 to
            // 1 blends toward the last stop.
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294309365u), Offset = 0.3d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4292927712u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Uses the evenly split layout (0, 0.5, 1), so the upper and lower blends each cover half
        /// the height.
        /// </summary>
        public static object CreateThreeStopGradientBrushSix(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293457385u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4291356361u), Offset = 0.5d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4289058471u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Same 0, 0.5, 1 layout as the previous factory, with its own three colors.
        /// </summary>
        public static object CreateThreeStopGradientBrushSeven(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293128957u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4290502395u), Offset = 0.5d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4287679225u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Same 0, 0.5, 1 layout. A point at relative y 0.75 is halfway between the middle and
        /// bottom colors.
        /// </summary>
        public static object CreateThreeStopGradientBrushEight(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294962158u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294954450u), Offset = 0.5d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293892762u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Same 0, 0.5, 1 layout as the three factories before it. Only the stop colors differ.
        /// </summary>
        public static object CreateThreeStopGradientBrushNine(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294964192u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294959282u), Offset = 0.5d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4294954112u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Returns the same constant as CreateSolidBrushFive, but as a new, independent brush.
        /// </summary>
        public static object CreateSolidBrushNineteen(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294507260u) };
        }

        /// <summary>
        /// CreateSolidBrushTwenty and CreateSolidBrushTwentyOne return equal colors but separate
        /// instances. Changing one returned brush leaves the other untouched.
        /// </summary>
        public static object CreateSolidBrushTwenty(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294967295u) };
        }

        public static object CreateSolidBrushTwentyOne(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294967295u) };
        }

        /// <summary>
        /// Returns the same constant as CreateSolidBrushThirty.
        /// </summary>
        public static object CreateSolidBrushTwentyTwo(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294375674u) };
        }

        public static object CreateSolidBrushTwentyThree(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4291876830u) };
        }

        public static object CreateSolidBrushTwentyFour(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4280230696u) };
        }

        public static object CreateSolidBrushTwentyFive(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4283916394u) };
        }

        public static object CreateSolidBrushTwentySix(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4292030255u) };
        }

        /// <summary>
        /// Returns the same constant as CreateSolidBrushFourteen.
        /// </summary>
        public static object CreateSolidBrushTwentySeven(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4281236786u) };
        }

        public static object CreateSolidBrushTwentyEight(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294831340u) };
        }

        public static object CreateSolidBrushTwentyNine(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4293588714u) };
        }

        public static object CreateSolidBrushThirty(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294375674u) };
        }

        public static object CreateSolidBrushThirtyOne(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            return new global::Avalonia.Media.SolidColorBrush() { Color = global::Avalonia.Media.Color.FromUInt32(4294967295u) };
        }

        /// <summary>
        /// Its bottom stop reuses the constant of CreateSolidBrushSixteen.
        /// </summary>
        public static object CreateTwoStopGradientBrushFour(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4293212469u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4291176488u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Its bottom stop reuses the constant of CreateSolidBrushFourteen.
        /// </summary>
        public static object CreateTwoStopGradientBrushFive(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            var _bldr = new global::Avalonia.Media.LinearGradientBrush() { StartPoint = new Avalonia.RelativePoint(0d, 0d, Avalonia.RelativeUnit.Relative), EndPoint = new Avalonia.RelativePoint(0d, 1d, Avalonia.RelativeUnit.Relative) };
            var _local = _bldr;
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4282622023u), Offset = 0d });
            _local.GradientStops.Add(new global::Avalonia.Media.GradientStop() { Color = global::Avalonia.Media.Color.FromUInt32(4281236786u), Offset = 1d });
            return _local;
        }

        /// <summary>
        /// Every Bind factory follows this pattern. The color is not a literal here: it is resolved
        /// at call time from the resource key passed to StaticResourceExtension. The result
        /// therefore depends on which resources the context built from the provider can reach.
        /// </summary>
        public static object BindStaticBrushWhite100(global::System.IServiceProvider serviceProvider)
        {
            // Unlike the literal factories, this context is used below. It is pushed to, given a
            // target property and handed to ProvideValue, so the lookup runs through it.
            var parentStack = CreateContext(serviceProvider);
            // The brush starts with its default Color. The real color is assigned only after the
            // resource lookup succeeds.
            global::Avalonia.Media.SolidColorBrush _ = new global::Avalonia.Media.SolidColorBrush();
            var _bldr = _;
            // The new brush is pushed as the current parent before the lookup. It is popped again
            // just before returning, which keeps the context's parent stack balanced for whoever
            // uses it next.
            parentStack.PushParent(_bldr);
            var _local = _bldr;
            // The key string is the only thing that selects the color. Renaming the resource it
            // refers to without changing this string breaks the lookup.
            var _resource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"White100");
            // The target is set to SolidColorBrush.ColorProperty before ProvideValue, so the
            // extension sees where the value will go while it resolves.
            parentStack.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
            // ProvideValue receives the context itself as its service provider. This is why the
            // parent push and the target property must already be in place at this point.
            var _value = _resource.ProvideValue(parentStack);
            // The target property is cleared as soon as the value is resolved. Later ProvideValue
            // calls through the same context will not see ColorProperty left over from this one.
            parentStack.ProvideTargetProperty = null;
            // The resolved value comes back typed as object. It is passed together with the brush
            // to XamlDynamicSetters.spj instead of being assigned to Color directly.
            XamlDynamicSetters.spj(_local, _value);
            // The pop matches the push made before the lookup.
            parentStack.PopParent();
            // The brush returned is the same object pushed, resolved into and passed to the
            // setter, reached through _, _bldr and _local alike.
            return _;
        }

        /// <summary>
        /// Same push, resolve, clear, assign and pop sequence, resolving the key White86.
        /// </summary>
        public static object BindStaticBrushWhite86(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            global::Avalonia.Media.SolidColorBrush _ = new global::Avalonia.Media.SolidColorBrush();
            var _bldr = _;
            parentStack.PushParent(_bldr);
            var _local = _bldr;
            var _resource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"White86");
            parentStack.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
            var _value = _resource.ProvideValue(parentStack);
            parentStack.ProvideTargetProperty = null;
            XamlDynamicSetters.spj(_local, _value);
            parentStack.PopParent();
            return _;
        }

        /// <summary>
        /// Same sequence, resolving the key White73.
        /// </summary>
        public static object BindStaticBrushWhite73(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            global::Avalonia.Media.SolidColorBrush _ = new global::Avalonia.Media.SolidColorBrush();
            var _bldr = _;
            parentStack.PushParent(_bldr);
            var _local = _bldr;
            var _resource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"White73");
            parentStack.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
            var _value = _resource.ProvideValue(parentStack);
            parentStack.ProvideTargetProperty = null;
            XamlDynamicSetters.spj(_local, _value);
            parentStack.PopParent();
            return _;
        }

        /// <summary>
        /// Same sequence, resolving the key Black18.
        /// </summary>
        public static object BindStaticBrushBlack18(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            global::Avalonia.Media.SolidColorBrush _ = new global::Avalonia.Media.SolidColorBrush();
            var _bldr = _;
            parentStack.PushParent(_bldr);
            var _local = _bldr;
            var _resource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"Black18");
            parentStack.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
            var _value = _resource.ProvideValue(parentStack);
            parentStack.ProvideTargetProperty = null;
            XamlDynamicSetters.spj(_local, _value);
            parentStack.PopParent();
            return _;
        }

        /// <summary>
        /// Resolves the same key as BindStaticBrushWhite86 but builds and returns its own brush.
        /// Both resolve that key independently on each call.
        /// </summary>
        public static object BindStaticBrushWhite86Alternate(global::System.IServiceProvider serviceProvider)
        {
            var parentStack = CreateContext(serviceProvider);
            global::Avalonia.Media.SolidColorBrush _ = new global::Avalonia.Media.SolidColorBrush();
            var _bldr = _;
            parentStack.PushParent(_bldr);
            var _local = _bldr;
            // The key here is White86 again, not a key of its own. Both factories follow any
            // change to that one resource.
            var _resource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"White86");
            parentStack.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
            var _value = _resource.ProvideValue(parentStack);
            parentStack.ProvideTargetProperty = null;
            XamlDynamicSetters.spj(_local, _value);
            parentStack.PopParent();
            return _;
        }
    }
}
