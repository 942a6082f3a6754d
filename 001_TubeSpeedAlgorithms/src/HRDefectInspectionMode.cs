namespace TubeSpeedAlgorithms
{
    /// <summary>
    /// The ways the high-resolution defect inspection judges a blob; the blob filter holds one
    /// recipe (area and streak limits) per mode, numbered from 0 without gaps (RepeatInspection.FillBlobFilter
    /// fills them: splash modes from the blob recipe, streak modes from the streak recipe, the
    /// rest from the coarse blob recipe).
    /// </summary>
    public enum HRDefectInspectionMode
    {
        CoarseBlob = 0,
        SplashLink,
        SplashDilate,
        CoarseTextureStreak,
        FineTextureStreak,
    }
}
