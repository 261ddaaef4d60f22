namespace Core.WebDialog
{
    /// <summary>
    /// What the GUI's web dialog opens: the page, how to request it, and what the dialog is for.
    /// PostData, when not null, is sent as the request body with Headers.
    /// </summary>
    public class WebDialogSpec
    {
        public WebDialogActions Action { get; set; }
        public string Title { get; set; }
        public string URL { get; set; }
        public string TargetFrame { get; set; }
        public string PostData { get; set; }
        public string Headers { get; set; }
    }
}
