namespace TubeScan
{
    /// <summary>
    /// Debug hooks of the main window: paint emergency defects into the next stripes, save the
    /// images of the next defective repeats.
    /// </summary>
    public interface ITSDebug
    {
        void GenerateDebugDefects(int count);

        void SaveDebugImages(int count);
    }
}
