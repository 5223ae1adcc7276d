/*
 * Cleans email HTML before it is rendered. Normalize parses the markup with HtmlAgilityPack and
 * removes several kinds of content: whole elements listed by tag name, stylesheet links, meta
 * refreshes, and images whose source is not a data URI. It also strips every attribute whose name
 * starts with "on", then returns the result. The two private helpers do the removals by selecting
 * nodes through XPath and deleting them from a copied list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace MboxToPDF.Services
{
    public class HtmlNormalizerService : IHtmlNormalizerService
    {
        // Tags to strip from the document entirely
        private static readonly HashSet<string> RemoveTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "noscript", "iframe", "object", "embed",
            "form", "input", "button", "select", "textarea"
        };

        public string Normalize(string rawHtml)
        {
            // Blank input gets a placeholder paragraph rather than an empty string, so callers
            // always have something to render.
            if (string.IsNullOrWhiteSpace(rawHtml))
                return "<p style=\"color:#555\">(No content)</p>";

            var doc = new HtmlDocument();
            doc.LoadHtml(rawHtml);

            // Remove dangerous / print-irrelevant tags
            foreach (var tag in RemoveTags)
                StripNodes(doc, tag);

            // Remove external stylesheet links
            StripNodesWhere(doc, "//link",
                n => (n.GetAttributeValue("rel", "") ?? "").ToLower().Contains("stylesheet"));

            // Remove meta-refresh
            StripNodesWhere(doc, "//meta",
                n => (n.GetAttributeValue("http-equiv", "") ?? "").ToLower() == "refresh");

            // Image policy: remove external images
            // Keep inline base64 images
            StripNodesWhere(doc, "//img[@src]",
                n =>
                {
                    var src = n.GetAttributeValue("src", "");
                    // An img with an empty src is kept; only non-empty sources that are not data
                    // URIs are removed.
                    return !string.IsNullOrEmpty(src) &&
                           !src.StartsWith("data:");
                });

            // Strip event-handler attributes
            foreach (var node in doc.DocumentNode.DescendantsAndSelf())
            {
                // ToList copies the matching attributes first, because removing from the live
                // collection while enumerating it would break the loop.
                foreach (var attr in node.Attributes.Where(a => a.Name.StartsWith("on")).ToList())
                    node.Attributes.Remove(attr);
            }

            var body = doc.DocumentNode.SelectSingleNode("//body");
            // A fragment with no body element is returned whole; otherwise only the body's
            // contents are returned and the head is dropped.
            return body == null ? doc.DocumentNode.OuterHtml : body.InnerHtml;
        }

        private static void StripNodes(HtmlDocument doc, string tag)
        {
            var nodes = doc.DocumentNode.SelectNodes("//" + tag);
            // SelectNodes returns null rather than an empty collection when nothing matches.
            if (nodes == null) return;
            foreach (var node in nodes.ToList())
                node.Remove();
        }

        private static void StripNodesWhere(HtmlDocument doc, string xpath, Func<HtmlNode, bool> predicate)
        {
            var nodes = doc.DocumentNode.SelectNodes(xpath);
            if (nodes == null) return;
            foreach (var node in nodes.ToList())
            {
                if (predicate(node))
                    node.Remove();
            }
        }
    }
}
