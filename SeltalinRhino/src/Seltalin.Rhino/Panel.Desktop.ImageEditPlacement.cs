/*
 * Pure integer math that sizes the image-editor window to fit a screen's working area and centers
 * it there. The size is the default 1100×760, shrunk so that a 32-pixel margin remains on each
 * side. The position is centered, then clamped so the window starts inside the area. The two
 * readonly structs only carry the results.
 */
using System;

namespace Seltalin.Desktop
{
    internal readonly struct NativeImageEditWindowSize
    {
        public NativeImageEditWindowSize(Int32 width, Int32 height)
        {
            Width = width;
            Height = height;
        }

        public Int32 Width { get; }
        public Int32 Height { get; }
    }

    internal readonly struct NativeImageEditWindowPoint
    {
        public NativeImageEditWindowPoint(Int32 x, Int32 y)
        {
            X = x;
            Y = y;
        }

        public Int32 X { get; }
        public Int32 Y { get; }
    }

    internal static class NativeImageEditWindowPlacement
    {
        internal const Int32 DefaultClientWidth = 1100;
        internal const Int32 DefaultClientHeight = 760;
        /// <summary>
        /// The margin is applied on both sides, so 64 pixels are removed from each dimension.
        /// </summary>
        internal const Int32 WorkingAreaMargin = 32;

        public static NativeImageEditWindowSize FitClientSize(Int32 workingAreaWidth, Int32 workingAreaHeight)
        {
            return new NativeImageEditWindowSize(
              FitDimension(DefaultClientWidth, workingAreaWidth),
              FitDimension(DefaultClientHeight, workingAreaHeight));
        }

        public static NativeImageEditWindowPoint CenterAndClamp(
          Int32 workingAreaX,
          Int32 workingAreaY,
          Int32 workingAreaWidth,
          Int32 workingAreaHeight,
          Int32 windowWidth,
          Int32 windowHeight)
        {
            return new NativeImageEditWindowPoint(
              CenterAndClampDimension(workingAreaX, workingAreaWidth, windowWidth),
              CenterAndClampDimension(workingAreaY, workingAreaHeight, windowHeight));
        }

        /// <summary>
        /// A working width of 1000 gives min(1100, 936) = 936; an area of 64 or less gives 1.
        /// </summary>
        private static Int32 FitDimension(Int32 desired, Int32 workingArea)
        {
            var maximum = Math.Max(1, workingArea - WorkingAreaMargin * 2);
            return Math.Min(desired, maximum);
        }

        /// <summary>
        /// A window at least as large as the area, or an empty area, is placed at the origin.
        /// Origin 0, available 1920 and window 1100 give 410, and the clamp keeps the result
        /// between origin and origin + available − window.
        /// </summary>
        private static Int32 CenterAndClampDimension(Int32 origin, Int32 available, Int32 window)
        {
            if (available <= 0 || window >= available)
                return origin;
            var centered = origin + (available - window) / 2;
            return Math.Max(origin, Math.Min(centered, origin + available - window));
        }
    }
}
