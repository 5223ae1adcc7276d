/*
 * Builds the HTML page to render from a message and its body.
 */
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    public interface IEmailTemplateService
    {
        string Apply(EmailItem email, string normalizedBodyHtml);
    }
}
