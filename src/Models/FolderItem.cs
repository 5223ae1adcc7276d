using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.Models
{
    /// <summary>A sidebar folder: the key FolderDetector returns, its display name and count.</summary>
    public class FolderItem : ViewModelBase
    {
        private int _count;

        public string Key { get; set; }
        public string Name { get; set; }
        public int Count { get => _count; set => SetProperty(ref _count, value); }
    }
}
