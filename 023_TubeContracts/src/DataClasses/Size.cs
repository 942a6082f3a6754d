namespace TubeContracts.DataClasses
{
    /// <summary>
    /// Width and height in pixels, as stored in the settings files.
    /// </summary>
    public class Size
    {
        public Size()
        {
        }

        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public System.Drawing.Size ToGdiSize()
        {
            return new System.Drawing.Size(Width, Height);
        }
    }
}
