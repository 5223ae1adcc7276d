/*
 * Derives the caption, short type badge and badge colour for an email's attachment chip from that
 * email's attachment data. A static helper picks the first attachment that has a usable file name
 * and maps its extension to a label and a brush. Three value converters each take an EmailItem
 * from a binding and call into the helper. All three are one-way and throw on ConvertBack.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using MboxToPDF.Models;

namespace MboxToPDF.Views.Controls
{
    internal static class AttachmentChipAppearance
    {
        /// <summary>
        /// Returns the trimmed name of the first attachment whose name is not blank, skipping null
        /// entries; for example, names [null, "  ", " a.pdf "] give "a.pdf". A null email, a null
        /// or empty list, or no usable name gives empty text.
        /// </summary>
        public static string GetFirstFileName(EmailItem? e)
        {
            if (e?.Attachments == null || e.Attachments.Count == 0)
                return string.Empty;

            foreach (EmailAttachment? a in e.Attachments)
            {
                if (a != null && !string.IsNullOrWhiteSpace(a.FileName))
                    return a.FileName.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// The total is the larger of the stored AttachmentCount and the list size, so the chip
        /// still shows a count when the list is short; for example, a count of 3 with 1 listed item
        /// gives 3. When HasAttachments is false the result is 0, whatever the other values are.
        /// </summary>
        public static int TotalAttachmentCount(EmailItem? e)
        {
            if (e == null || !e.HasAttachments)
                return 0;
            int fromFlag = e.AttachmentCount;
            int fromList = e.Attachments?.Count ?? 0;
            return Math.Max(fromFlag, fromList);
        }

        public static string BadgeLabel(string? fileName)
        {
            // The extension is taken without its dot and upper-cased, so "Report.Docx" becomes
            // DOCX; a null name or a name with no extension falls to the FILE label.
            string ext = Path.GetExtension(fileName ?? string.Empty)?.TrimStart('.').ToUpperInvariant() ?? string.Empty;
            if (string.IsNullOrEmpty(ext))
                return "FILE";

            switch (ext)
            {
                case "PDF":
                    return "PDF";
                case "DOC":
                case "DOCX":
                    return "DOC";
                case "XLS":
                case "XLSX":
                case "CSV":
                    return "XLS";
                case "PPT":
                case "PPTX":
                    return "PPT";
                case "PNG":
                case "JPG":
                case "JPEG":
                case "GIF":
                case "BMP":
                case "WEBP":
                case "SVG":
                    return "IMG";
                case "ZIP":
                case "RAR":
                case "7Z":
                    return "ZIP";
                case "TXT":
                    return "TXT";
                case "HTM":
                case "HTML":
                    return "WEB";
                default:
                    // Unlisted extensions show themselves cut to four characters: MARKDOWN shows
                    // MARK, and MD stays MD.
                    return ext.Length > 4 ? ext.Substring(0, 4) : ext;
            }
        }

        public static SolidColorBrush BadgeBrush(string? fileName)
        {
            string ext = Path.GetExtension(fileName ?? string.Empty)?.TrimStart('.').ToLowerInvariant() ?? string.Empty;

            // Each extension family maps to one fixed colour; svg, txt, htm and html are not
            // listed here, so they get the default grey while BadgeLabel still gives them their
            // own labels.
            Color c = ext switch
            {
                "pdf" => Color.FromRgb(0xD3, 0x2F, 0x2F),
                "doc" or "docx" => Color.FromRgb(0x1A, 0x73, 0xE8),
                "xls" or "xlsx" or "csv" => Color.FromRgb(0x0F, 0x9D, 0x58),
                "ppt" or "pptx" => Color.FromRgb(0xD9, 0x30, 0x25),
                "png" or "jpg" or "jpeg" or "gif" or "bmp" or "webp" => Color.FromRgb(0xF4, 0xB4, 0x00),
                "zip" or "rar" or "7z" => Color.FromRgb(0x79, 0x55, 0x48),
                _ => Color.FromRgb(0x5F, 0x63, 0x68)
            };

            // A new brush is created on every call.
            return new SolidColorBrush(c);
        }
    }

    public sealed class EmailItemAttachmentChipCaptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var email = value as EmailItem;
            if (email == null || !email.HasAttachments)
                return string.Empty;

            int total = AttachmentChipAppearance.TotalAttachmentCount(email);
            if (total <= 0)
                return string.Empty;

            string first = AttachmentChipAppearance.GetFirstFileName(email);
            string firstDisplay = string.IsNullOrEmpty(first) ? "Attachment" : first;

            // With a total of 3 and a first name of a.pdf, more is 2 and the caption reads "a.pdf
            // + 2 attachments"; a total of 2 gives the singular "+ 1 attachment". When no
            // attachment has a name, the word Attachment is shown in its place.
            if (total <= 1)
                return firstDisplay;

            int more = total - 1;
            string suffix = more == 1 ? "+ 1 attachment" : $"+ {more} attachments";
            return $"{firstDisplay} {suffix}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public sealed class EmailItemAttachmentBadgeLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var email = value as EmailItem;
            // A value that is not an email gives FILE; an email with no named attachment also
            // reaches FILE through BadgeLabel's empty-extension case.
            if (email == null)
                return "FILE";

            string first = AttachmentChipAppearance.GetFirstFileName(email);
            return AttachmentChipAppearance.BadgeLabel(first);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public sealed class EmailItemAttachmentBadgeBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var email = value as EmailItem;
            // A value that is not an email gets the same default grey brush as an unknown
            // extension.
            if (email == null)
                return AttachmentChipAppearance.BadgeBrush(string.Empty);

            string first = AttachmentChipAppearance.GetFirstFileName(email);
            return AttachmentChipAppearance.BadgeBrush(first);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
