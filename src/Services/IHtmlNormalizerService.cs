/*
 * Turns a message's raw HTML into the body passed to the template.
 */
namespace MboxToPDF.Services
{
    public interface IHtmlNormalizerService
    {
        string Normalize(string rawHtml);
    }
}
