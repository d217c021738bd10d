/*
 * Three-level poster setting numbered 0 to 2, so a default value means None.
 */
namespace Daldelia.MyTypes
{
    internal enum PosterDownloadSetting
    {
        None = 0,
        Movies = 1,
        MoviesAndSeries = 2,
    }
}
