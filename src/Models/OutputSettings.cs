using System;
using System.IO;

namespace MboxToPDF.Models
{
    /// <summary>
    /// Defaults of the output options; OutputSettingsViewModel starts from and resets to these.
    /// </summary>
    public class OutputSettings
    {
        public string SavePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MboxToPDF");
        /// <summary>The first of OutputSettingsViewModel.NamingFormats.</summary>
        public string NamingFormat { get; set; } = "Subject + Date (dd-mm-yyyy)";
        public bool SaveAttachments { get; set; }
        public bool OpenFolderAfterConversion { get; set; }
    }
}
