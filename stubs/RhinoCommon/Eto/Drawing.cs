// Stand-in for Eto.Drawing (the Eto toolkit Rhino ships): the value types and the icon the project uses.
using System.IO;

namespace Eto.Drawing
{
    public struct Point
    {
        public Point(int x, int y) { X = x; Y = y; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct RectangleF
    {
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public struct Rectangle
    {
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public static Rectangle Round(RectangleF rectangle) => new Rectangle(
            (int)Math.Round(rectangle.X), (int)Math.Round(rectangle.Y),
            (int)Math.Round(rectangle.Width), (int)Math.Round(rectangle.Height));

        public static implicit operator RectangleF(Rectangle rectangle) =>
            new RectangleF(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }

    /// <summary>An icon read from a stream; the stand-in only checks that the stream holds data.</summary>
    public class Icon
    {
        public Icon(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            if (copy.Length == 0) throw new ArgumentException("The icon stream is empty.", nameof(stream));
        }
    }
}
