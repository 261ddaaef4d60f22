namespace Core
{
    /// <summary>
    /// Platform audio conversion, supplied by the GUI.
    /// </summary>
    public interface IAudioConverter
    {
        void ConvertWavToAiff(string sourcePath, string targetPath);
    }
}
