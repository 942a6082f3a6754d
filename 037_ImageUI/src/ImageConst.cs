namespace ImageUI
{
    public static class ImageConst
    {
        /// <summary>Bytes of one pixel of a 32 bits per pixel ARGB image.</summary>
        public const int PixelSize32bbpArgb = 4;
    }
}
