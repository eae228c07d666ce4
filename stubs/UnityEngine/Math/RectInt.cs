// Stand-in for part of the Unity engine (not the engine): integer rectangle.
namespace UnityEngine
{
    public struct RectInt
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }

        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public int xMin => System.Math.Min(x, x + width);
        public int yMin => System.Math.Min(y, y + height);
        public int xMax => System.Math.Max(x, x + width);
        public int yMax => System.Math.Max(y, y + height);
    }
}
