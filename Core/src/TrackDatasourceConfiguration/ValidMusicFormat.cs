/*
 * Enumerates six music format values: three MpThree variants, then Wav, Aiff and Stem.
 */
namespace Core.TrackDatasourceConfiguration
{
    public enum ValidMusicFormat
    { MpThree256, MpThree128, MpThree512, Wav, Aiff, Stem};
}
