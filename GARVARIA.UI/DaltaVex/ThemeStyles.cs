/*
 * Defines a palette of ARGB colour constants and public static factories that turn them into
 * Avalonia brushes. Each factory ignores its IServiceProvider argument and builds a new
 * SolidColorBrush or LinearGradientBrush on every call, so no two calls return the same brush
 * object. Solid colours go through Solid. Gradients go through Gradient, with Vertical and
 * Diagonal fixing the end point while the start stays at the top-left corner.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace DaltaVex
{
    public partial class ThemeStyles
    {
        private partial class StyleBrushes
        {
            /// <summary>
            /// Each value is read by Color.FromUInt32 as 0xAARRGGBB: the top byte is alpha and the
            /// lower three bytes are red, green and blue.
            /// </summary>
            private const uint Canvas = 0xFF161B22;
            /// <summary>
            /// Overlay's alpha byte is below 0xFF, so brushes built from it let content beneath
            /// show through.
            /// </summary>
            private const uint Overlay = 0xE0202020;
            private const uint MutedText = 0xFFADBAC7;
            private const uint Text = 0xFFE6EDF3;
            private const uint Teal = 0xFF26A69A;
            private const uint Danger = 0xFFEF5350;
            private const uint White = 0xFFFFFFFF;
            private const uint Deepest = 0xFF0D1117;
            private const uint Blue = 0xFF2F81F7;
            private const uint BlueDark = 0xFF255EAA;
            private const uint BlueDeep = 0xFF1C4587;
            private const uint BlueMid = 0xFF214C7A;
            private const uint Accent = 0xFF58A6FF;
            /// <summary>
            /// AccentTint keeps Accent's lower 24 colour bits and changes only the alpha byte,
            /// giving a translucent version of the same hue.
            /// </summary>
            private const uint AccentTint = 0x3358A6FF;
            private const uint Border = 0xFF444C56;
            /// <summary>
            /// DangerTint and DangerTintLight share Danger's colour bits and differ from it and
            /// from each other only in alpha.
            /// </summary>
            private const uint DangerTint = 0x33EF5350;
            private const uint DangerTintLight = 0x28EF5350;
            private const uint Surface = 0xFF22272E;
            private const uint SurfaceDark = 0xFF1C2128;
            private const uint SurfaceLight = 0xFF2D333B;
            private const uint SurfaceLighter = 0xFF3A424C;
            private const uint Subtle = 0xFF768390;
            private const uint Success = 0xFF7FD68A;
            private const uint DangerLight = 0xFFFF9A9A;
            private const uint Selection = 0xFF1C3454;
            private const uint GreenDark = 0xFF233A2C;
            private const uint GreenMid = 0xFF254832;
            private const uint Green = 0xFF1F6B3E;
            private const uint RedDark = 0xFF4A1F1F;
            private const uint RedMid = 0xFF5A2525;
            private const uint Red = 0xFF7A2E2E;

            /// <summary>
            /// Builds a fresh brush for each call, so changing a returned brush affects no other
            /// caller.
            /// </summary>
            private static SolidColorBrush Solid(uint argb)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(argb) };
            }

            /// <summary>
            /// Stops are added in the order given, and their offsets are not checked or sorted.
            /// Offsets run from 0 at the start point to 1 at endPoint, and colours in between are
            /// interpolated. Example: with Vertical and stops (Blue,0), (BlueDark,0.4),
            /// (BlueDeep,1), a 100-pixel-tall control is Blue at y=0, BlueDark at y=40 and BlueDeep
            /// at y=100.
            /// </summary>
            private static LinearGradientBrush Gradient(RelativePoint endPoint, params (uint Argb, double Offset)[] stops)
            {
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                    EndPoint = endPoint
                };

                foreach (var (argb, offset) in stops)
                {
                    brush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(argb), Offset = offset });
                }

                return brush;
            }

            private static LinearGradientBrush Vertical(params (uint Argb, double Offset)[] stops)
            {
                // End at relative (0,1) with the start at (0,0) runs the gradient straight down
                // the control's full height.
                return Gradient(new RelativePoint(0d, 1d, RelativeUnit.Relative), stops);
            }

            private static LinearGradientBrush Diagonal(params (uint Argb, double Offset)[] stops)
            {
                // End at relative (1,1) runs the gradient from the top-left corner to the
                // bottom-right corner.
                return Gradient(new RelativePoint(1d, 1d, RelativeUnit.Relative), stops);
            }

            /// <summary>
            /// The serviceProvider argument is never read; the result depends only on the constant
            /// passed to Solid.
            /// </summary>
            public static object CanvasBrush(IServiceProvider serviceProvider) => Solid(Canvas);
            public static object OverlayBrush(IServiceProvider serviceProvider) => Solid(Overlay);
            public static object MutedTextBrush(IServiceProvider serviceProvider) => Solid(MutedText);
            public static object TextBrush(IServiceProvider serviceProvider) => Solid(Text);
            public static object TealBrush(IServiceProvider serviceProvider) => Solid(Teal);
            public static object DangerBrush(IServiceProvider serviceProvider) => Solid(Danger);
            public static object WhiteBrush(IServiceProvider serviceProvider) => Solid(White);

            /// <summary>
            /// The only diagonal gradient here, with Canvas placed exactly halfway along the
            /// corner-to-corner line.
            /// </summary>
            public static object WindowGradient(IServiceProvider serviceProvider) =>
                Diagonal((Deepest, 0d), (Canvas, 0.5), (SurfaceDark, 1d));

            public static object PrimaryButtonGradient(IServiceProvider serviceProvider) =>
                Vertical((Blue, 0d), (BlueDark, 0.4), (BlueDeep, 1d));

            /// <summary>
            /// The hover variant moves each stop one palette step: Accent takes the top, Blue drops
            /// to 0.4 and BlueDark to the bottom.
            /// </summary>
            public static object PrimaryButtonHoverGradient(IServiceProvider serviceProvider) =>
                Vertical((Accent, 0d), (Blue, 0.4), (BlueDark, 1d));

            /// <summary>
            /// Three surface shades from top to bottom, with the middle stop at 0.4; the variants
            /// below differ only in that middle offset or in stop order.
            /// </summary>
            public static object SurfaceGradient(IServiceProvider serviceProvider) =>
                Vertical((SurfaceLight, 0d), (Surface, 0.4), (SurfaceDark, 1d));

            public static object AccentBrush(IServiceProvider serviceProvider) => Solid(Accent);
            public static object AccentTintBrush(IServiceProvider serviceProvider) => Solid(AccentTint);
            public static object BorderBrush(IServiceProvider serviceProvider) => Solid(Border);
            public static object TextBrush2(IServiceProvider serviceProvider) => Solid(Text);
            public static object MutedTextBrush2(IServiceProvider serviceProvider) => Solid(MutedText);
            public static object DangerTintBrush(IServiceProvider serviceProvider) => Solid(DangerTint);
            public static object SurfaceBrush(IServiceProvider serviceProvider) => Solid(Surface);
            public static object SurfaceDarkBrush(IServiceProvider serviceProvider) => Solid(SurfaceDark);
            public static object SurfaceLightBrush(IServiceProvider serviceProvider) => Solid(SurfaceLight);
            public static object AccentBrush2(IServiceProvider serviceProvider) => Solid(Accent);
            public static object TextBrush3(IServiceProvider serviceProvider) => Solid(Text);
            public static object AccentBrush3(IServiceProvider serviceProvider) => Solid(Accent);
            public static object SubtleBrush(IServiceProvider serviceProvider) => Solid(Subtle);
            public static object SubtleBrush2(IServiceProvider serviceProvider) => Solid(Subtle);
            public static object SubtleBrush3(IServiceProvider serviceProvider) => Solid(Subtle);
            public static object DangerBrush2(IServiceProvider serviceProvider) => Solid(Danger);
            public static object DangerTintLightBrush(IServiceProvider serviceProvider) => Solid(DangerTintLight);
            public static object BorderBrush2(IServiceProvider serviceProvider) => Solid(Border);
            public static object SurfaceBrush2(IServiceProvider serviceProvider) => Solid(Surface);
            public static object MutedTextBrush3(IServiceProvider serviceProvider) => Solid(MutedText);
            public static object SurfaceLightBrush2(IServiceProvider serviceProvider) => Solid(SurfaceLight);
            public static object SurfaceBrush3(IServiceProvider serviceProvider) => Solid(Surface);
            public static object AccentTintBrush2(IServiceProvider serviceProvider) => Solid(AccentTint);

            /// <summary>
            /// Same colours as SurfaceGradient, but Surface sits at 0.5 instead of 0.4, so the top
            /// band is slightly taller.
            /// </summary>
            public static object SurfaceGradient2(IServiceProvider serviceProvider) =>
                Vertical((SurfaceLight, 0d), (Surface, 0.5), (SurfaceDark, 1d));

            /// <summary>
            /// The exact reverse of PrimaryButtonGradient's colour order, keeping the middle stop
            /// at 0.4.
            /// </summary>
            public static object PrimaryButtonPressedGradient(IServiceProvider serviceProvider) =>
                Vertical((BlueDeep, 0d), (BlueDark, 0.4), (Blue, 1d));

            /// <summary>
            /// Starts from SurfaceLighter, one step above the top colour of SurfaceGradient.
            /// </summary>
            public static object SurfaceHoverGradient(IServiceProvider serviceProvider) =>
                Vertical((SurfaceLighter, 0d), (SurfaceLight, 0.4), (Surface, 1d));

            /// <summary>
            /// Reverses SurfaceGradient's order with the middle stop moved to 0.6, so SurfaceDark
            /// fills the upper part.
            /// </summary>
            public static object SurfacePressedGradient(IServiceProvider serviceProvider) =>
                Vertical((SurfaceDark, 0d), (Surface, 0.6), (SurfaceLight, 1d));

            public static object BorderBrush3(IServiceProvider serviceProvider) => Solid(Border);
            public static object TextBrush4(IServiceProvider serviceProvider) => Solid(Text);
            public static object MutedTextBrush4(IServiceProvider serviceProvider) => Solid(MutedText);
            public static object MutedTextBrush5(IServiceProvider serviceProvider) => Solid(MutedText);
            public static object AccentBrush4(IServiceProvider serviceProvider) => Solid(Accent);
            public static object SurfaceBrush4(IServiceProvider serviceProvider) => Solid(Surface);

            /// <summary>
            /// The two-stop header gradients blend linearly with no middle stop. The first and
            /// third end on different shades, and the second starts from SurfaceLight instead of
            /// SurfaceDark.
            /// </summary>
            public static object HeaderGradient(IServiceProvider serviceProvider) =>
                Vertical((SurfaceDark, 0d), (Canvas, 1d));

            public static object HeaderGradient2(IServiceProvider serviceProvider) =>
                Vertical((SurfaceLight, 0d), (Canvas, 1d));

            public static object HeaderGradient3(IServiceProvider serviceProvider) =>
                Vertical((Surface, 0d), (SurfaceDark, 1d));

            public static object WhiteBrush2(IServiceProvider serviceProvider) => Solid(White);
            public static object SuccessBrush(IServiceProvider serviceProvider) => Solid(Success);
            public static object AccentBrush5(IServiceProvider serviceProvider) => Solid(Accent);
            public static object DangerLightBrush(IServiceProvider serviceProvider) => Solid(DangerLight);
            public static object TextBrush5(IServiceProvider serviceProvider) => Solid(Text);
            public static object SelectionBrush(IServiceProvider serviceProvider) => Solid(Selection);

            /// <summary>
            /// Surface at 0.3 makes the blend from SurfaceLight shorter than in SurfaceGradient
            /// (0.4) or SurfaceGradient2 (0.5).
            /// </summary>
            public static object SurfaceGradient3(IServiceProvider serviceProvider) =>
                Vertical((SurfaceLight, 0d), (Surface, 0.3), (SurfaceDark, 1d));

            /// <summary>
            /// The success, accent and danger gradients all place their middle stop at 0.5 and move
            /// through three shades of one colour family from top to bottom.
            /// </summary>
            public static object SuccessGradient(IServiceProvider serviceProvider) =>
                Vertical((GreenDark, 0d), (GreenMid, 0.5), (Green, 1d));

            public static object AccentGradient(IServiceProvider serviceProvider) =>
                Vertical((Selection, 0d), (BlueMid, 0.5), (BlueDark, 1d));

            public static object DangerGradient(IServiceProvider serviceProvider) =>
                Vertical((RedDark, 0d), (RedMid, 0.5), (Red, 1d));
        }
    }
}
