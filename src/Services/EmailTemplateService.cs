/*
 * Builds the HTML page for one email by filling the placeholders of a fixed template. The subject,
 * sender, recipient and date are HTML-encoded, and the body markup is inserted exactly as passed
 * in. Whether the item has an HTML body decides if the plain-text style applies.
 */
using System;
using MboxToPDF.Models;
using System.Net;

namespace MboxToPDF.Services
{
    public class EmailTemplateService : IEmailTemplateService
    {
        /// <summary>
        /// Wraps normalised email content in the full HTML shell.
        /// normalizedBodyHtml is the already-processed, email-safe body markup
        /// — no further sanitisation happens here.
        /// </summary>
        public string Apply(EmailItem email, string normalizedBodyHtml)
        {
            // Decided from the item's raw BodyHtml, not from the markup passed in. With no HTML,
            // the body div gets body-plain, whose pre-wrap keeps the plain text's line breaks and
            // spacing.
            bool isPlainText = string.IsNullOrWhiteSpace(email.BodyHtml);

            return Template
                .Replace("{{Subject}}", HtmlEncode(email.Subject))
                .Replace("{{From}}", HtmlEncode((email.FromName + " <" + email.From + ">").Trim()))
                .Replace("{{To}}", HtmlEncode(email.To))
                .Replace("{{Date}}", HtmlEncode(email.DateDisplay))
                .Replace("{{BodyClass}}", isPlainText ? "body-plain" : "")
                .Replace("{{Body}}", normalizedBodyHtml);
        }

        /// <summary>
        /// Null and empty input both give an empty string.
        /// </summary>
        private static string HtmlEncode(string s)
            => string.IsNullOrEmpty(s) ? "" : WebUtility.HtmlEncode(s);

        /// <summary>
        /// All styling sits in one style block; images and tables are capped at the page width, and
        /// .body-plain is only applied through {{BodyClass}}.
        /// </summary>
        private const string Template =
@"<!DOCTYPE html>
<html>
<head>
<meta charset=""UTF-8""/>
<style>
  * { box-sizing: border-box; margin: 0; padding: 0; }
  body {
    font-family: Arial, Helvetica, sans-serif;
    font-size: 13px;
    color: #1e293b;
    background: #fff;
    padding: 28px 32px;
  }
  .header {
    border-bottom: 2px solid #2563eb;
    padding-bottom: 14px;
    margin-bottom: 20px;
  }
  .subject {
    font-size: 18px;
    font-weight: bold;
    color: #1e3a8a;
    margin-bottom: 10px;
    word-break: break-word;
  }
  .meta-table {
    border-collapse: collapse;
    width: 100%;
  }
  .meta-table td {
    padding: 3px 6px 3px 0;
    font-size: 11px;
    vertical-align: top;
  }
  .meta-label {
    font-weight: bold;
    color: #475569;
    white-space: nowrap;
    width: 55px;
  }
  .meta-value { color: #334155; }
  .divider {
    height: 1px;
    background: #e2e8f0;
    margin: 18px 0;
  }
  .body {
    line-height: 1.6;
    color: #1e293b;
    word-break: break-word;
    overflow-wrap: break-word;
  }
  /* Plain-text fallback */
  .body-plain {
    white-space: pre-wrap;
    font-family: 'Courier New', monospace;
    font-size: 12px;
    color: #334155;
  }
  img { max-width: 100%; height: auto; }
  table { max-width: 100%; }
  a { color: #2563eb; }
  blockquote {
    border-left: 3px solid #94a3b8;
    padding-left: 10px;
    color: #64748b;
    margin: 8px 0;
  }
</style>
</head>
<body>
  <div class=""header"">
    <div class=""subject"">{{Subject}}</div>
    <table class=""meta-table"">
      <tr>
        <td class=""meta-label"">From:</td>
        <td class=""meta-value"">{{From}}</td>
      </tr>
      <tr>
        <td class=""meta-label"">To:</td>
        <td class=""meta-value"">{{To}}</td>
      </tr>
      <tr>
        <td class=""meta-label"">Date:</td>
        <td class=""meta-value"">{{Date}}</td>
      </tr>
    </table>
  </div>

  <div class=""body {{BodyClass}}"">{{Body}}</div>

</body>
</html>";
    }
}
