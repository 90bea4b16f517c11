/*
 * Rewrites an exported SVG file in place. It checks the size, loads the XML without DTD processing
 * or external resolution, strips script-capable elements, event-handler attributes and outside
 * links, stamps the millimetre size and a source label on the root, and saves the file back. The
 * size limit is checked both before loading and after saving, since the stamped attributes can
 * make the file larger. Failures surface as exceptions whose messages are short codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace CYVERIA.CorelPlugin
{
    public static class SvgProcessor
    {
        /// <summary>
        /// Two mebibytes, 2,097,152 bytes; empty files and anything larger are rejected.
        /// </summary>
        public const long MaximumBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Matched on local name without regard to case, so prefixed or differently cased elements
        /// still match.
        /// </summary>
        private static readonly HashSet<string> BlockedElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "script", "foreignObject", "iframe", "object", "embed" };

        public static void NormalizeAndSanitize(string filePath, double widthMm, double heightMm)
        {
            NormalizeAndSanitize(filePath, widthMm, heightMm, "host-selection");
        }

        public static void NormalizeAndSanitize(string filePath, double widthMm, double heightMm, string source)
        {
            var file = new FileInfo(filePath);
            if (!file.Exists)
                throw new FileNotFoundException("No se encontró el SVG exportado.", filePath);
            if (file.Length <= 0 || file.Length > MaximumBytes)
                throw new InvalidDataException("SVG_SIZE_LIMIT");

            // With the DTD ignored and no resolver set, entity declarations and external
            // references are not fetched during parsing.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(filePath, settings))
                document.Load(reader);
            var root = document.DocumentElement;
            if (root == null || !string.Equals(root.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SVG_ROOT_REQUIRED");

            // Removals are collected into a list first so the live node list is not changed during
            // enumeration; removing an element also drops its whole subtree.
            var removals = document.SelectNodes("//*").Cast<XmlNode>().Where(node => BlockedElements.Contains(node.LocalName)).ToList();
            foreach (var node in removals)
                if (node.ParentNode != null) node.ParentNode.RemoveChild(node);
            foreach (var element in document.SelectNodes("//*").Cast<XmlNode>().OfType<XmlElement>())
            {
                // Attributes are copied to a list so they can be removed from the element while
                // looping.
                var attributes = element.Attributes.Cast<XmlAttribute>().ToList();
                foreach (var attribute in attributes)
                {
                    // Any attribute whose local name begins with those two letters is dropped,
                    // such as onclick.
                    if (attribute.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                        element.RemoveAttributeNode(attribute);
                    else if (string.Equals(attribute.LocalName, "href", StringComparison.OrdinalIgnoreCase))
                    {
                        var value = (attribute.Value ?? string.Empty).Trim();
                        // Only same-document fragment links and inline PNG or JPEG data are kept;
                        // any other href, prefixed or not, is removed.
                        var allowed = value.StartsWith("#", StringComparison.Ordinal)
                            || value.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
                            || value.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase);
                        if (!allowed) element.RemoveAttributeNode(attribute);
                    }
                }
            }
            // Width and height are always overwritten with up to three decimals and an mm unit,
            // e.g. 12.34567 becomes 12.346mm.
            root.SetAttribute("width", widthMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "mm");
            root.SetAttribute("height", heightMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "mm");
            // A blank source falls back to the default label; any other source is trimmed and
            // lower-cased.
            var normalizedSource = string.IsNullOrWhiteSpace(source) ? "host-selection" : source.Trim().ToLowerInvariant();
            root.SetAttribute("data-cyveria-source", normalizedSource);
            // An existing viewBox is kept; otherwise one is added so that one user unit equals one
            // millimetre.
            if (!root.HasAttribute("viewBox"))
                root.SetAttribute("viewBox", "0 0 " + widthMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + heightMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            // The output is UTF-8 without a byte order mark, unindented, with an XML declaration.
            var writerSettings = new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = false, OmitXmlDeclaration = false };
            using (var writer = XmlWriter.Create(filePath, writerSettings))
                document.Save(writer);
            // If this check throws, the file has already been overwritten.
            if (new FileInfo(filePath).Length > MaximumBytes)
                throw new InvalidDataException("SVG_SIZE_LIMIT");
        }
    }
}
