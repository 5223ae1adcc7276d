namespace MboxToPDF.Models
{
    /// <summary>
    /// What the preview pane shows for an attachment: its image bytes or its decoded text.
    /// </summary>
    public class AttachmentPreviewResult
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public bool IsImage { get; set; }
        public bool IsText { get; set; }
        public byte[] ImageBytes { get; set; }
        public string Text { get; set; }
    }
}
