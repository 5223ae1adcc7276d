using System;
using System.Collections.Generic;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.Models
{
    /// <summary>
    /// One message of the open archive. The list fills the headers; Body, BodyHtml, Attachments and
    /// RawHeaders arrive later, when the body is loaded, so those notify the preview.
    /// </summary>
    public class EmailItem : ViewModelBase
    {
        private string _body;
        private string _bodyHtml;
        private bool _isBodyLoaded;
        private bool _isRead;
        private bool _isStarred;
        private bool _isSelected;
        private bool _hasAttachments;
        private int _attachmentCount;
        private List<EmailAttachment> _attachments = new List<EmailAttachment>();
        private Dictionary<string, string> _rawHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Id { get; set; }
        /// <summary>Position in the mbox stream, the key for loading the body again.</summary>
        public int MessageIndex { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public DateTime Date { get; set; }
        public string DateDisplay => Date == DateTime.MinValue ? string.Empty : Date.ToString("dd-MM-yyyy HH:mm");
        public string FolderName { get; set; }
        public string AvatarColor { get; set; }

        public bool HasAttachments { get => _hasAttachments; set => SetProperty(ref _hasAttachments, value); }
        public int AttachmentCount { get => _attachmentCount; set => SetProperty(ref _attachmentCount, value); }
        public List<EmailAttachment> Attachments { get => _attachments; set => SetProperty(ref _attachments, value); }
        public bool IsRead { get => _isRead; set => SetProperty(ref _isRead, value); }
        public bool IsStarred { get => _isStarred; set => SetProperty(ref _isStarred, value); }
        public bool IsBodyLoaded { get => _isBodyLoaded; set => SetProperty(ref _isBodyLoaded, value); }
        public string Body { get => _body; set => SetProperty(ref _body, value); }
        public string BodyHtml { get => _bodyHtml; set => SetProperty(ref _bodyHtml, value); }
        public Dictionary<string, string> RawHeaders { get => _rawHeaders; set => SetProperty(ref _rawHeaders, value); }
        /// <summary>Marked in the list (shift-click, Ctrl+A): the messages that a batch or merge takes.</summary>
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
