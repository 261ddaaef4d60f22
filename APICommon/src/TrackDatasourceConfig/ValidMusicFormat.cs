/*
 * Lists the recognised music formats, covering MP3 bitrates, WAV, AIFF, stem variants and general
 * lossy or lossless categories.
 */
namespace APICommon.TrackDatasourceConfig
{
    public enum ValidMusicFormat
    {
        MpThree256,
        MpThree128,
        MpThree512,
        Wav,
        Aiff,
        StemLossy,
        StemLossless,
        Lossy,
        FlacAiff,
        MP3_128,
        MP3_192,
        MP3_320,
        LOSSLESS,
    }
}
