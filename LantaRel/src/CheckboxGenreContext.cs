namespace LantaRel
{
    /// <summary>
    /// Tag of a genre checkbox on the sources dialog: which datasource and genre it stands for.
    /// </summary>
    public class CheckboxGenreContext
    {
        public CheckboxGenreContext(string datasourceName, string genreName)
        {
            SelectedDatasourceName = datasourceName;
            SelectedGenreName = genreName;
        }

        public string SelectedDatasourceName { get; private set; }
        public string SelectedGenreName { get; private set; }
    }
}
