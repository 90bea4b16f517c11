/*
 * Reads the CorelDRAW stand-in's own drawing format into a document, one shape a line, every shape
 * selected: "unit mm|cm|in|pt", "rect X Y W H", "ellipse CX CY RX RY",
 * "curve [closed] X1 Y1 X2 Y2 ..." and "text X Y words". Numbers are in the document's unit, with
 * y up; a trailing "hidden" hides a shape and "#" starts a comment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CorelDrawStandIn
{
    public static class DrawingFile
    {
        private static readonly Dictionary<string, int> Units = new Dictionary<string, int> { { "in", 1 }, { "mm", 3 }, { "cm", 4 }, { "pt", 14 } };

        public static void Load(Document document, string path)
        {
            document.FullFileName = Path.GetFullPath(path);
            Layer layer = document.ActivePage.Layers.Item(1);
            int lineNumber = 0;
            foreach (string text in File.ReadAllLines(path))
            {
                lineNumber++;
                List<string> words = text.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (words.Count == 0) continue;
                try
                {
                    if (words[0] == "unit")
                    {
                        document.Unit = Units[words[1]];
                        continue;
                    }
                    bool hidden = words.Count > 1 && words[words.Count - 1] == "hidden";
                    if (hidden) words.RemoveAt(words.Count - 1);
                    Shape shape = Read(document, words);
                    shape.Visible = !hidden;
                    layer.Add(shape);
                    document.Selection.Add(shape);
                }
                catch (Exception exception)
                {
                    throw new InvalidDataException(path + ":" + lineNumber.ToString(CultureInfo.InvariantCulture) + ": " + exception.Message, exception);
                }
            }
        }

        private static Shape Read(Document document, List<string> words)
        {
            bool closed = words.Count > 1 && words[1] == "closed";
            List<double> n = words.Skip(closed ? 2 : 1).Take(words[0] == "text" ? 2 : int.MaxValue)
                .Select(word => document.ToMm(double.Parse(word, CultureInfo.InvariantCulture))).ToList();
            switch (words[0])
            {
                case "rect":
                    return new Shape(ShapeKind.Rectangle, n[0], n[1], n[2], n[3]);
                case "ellipse":
                    return new Shape(ShapeKind.Ellipse, n[0] - n[2], n[1] - n[3], 2 * n[2], 2 * n[3]);
                case "curve":
                    if (n.Count < 4 || n.Count % 2 != 0) throw new FormatException("a curve takes two or more X Y pairs");
                    return new Shape(ShapeKind.Curve, Enumerable.Range(0, n.Count / 2).Select(i => new[] { n[2 * i], n[2 * i + 1] }).ToList(), closed, null);
                case "text":
                    return Shape.TextAt(n[0], n[1], string.Join(" ", words.Skip(3)));
                default:
                    throw new FormatException("unknown shape " + words[0]);
            }
        }
    }
}
