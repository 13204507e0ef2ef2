/*
 * Scans a PDF page's content stream with a small interpreter that understands just enough
 * operators to follow filled rectangles. It tracks the transformation matrix through q/Q save and
 * restore and cm, the fill color set by rg or g, and the rectangles added by re. Each rectangle is
 * moved into page space as soon as it is read. When a fill operator paints the pending rectangles
 * in the anchor color, the ones of plausible size are kept. Every paint, stroke or end-path
 * operator discards the pending set. The tokenizer drops names, strings, dictionaries and comments
 * before the interpreter sees them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;

namespace GaldeBex;

/// <summary>
/// Finds the anchor rectangle(s) of signature widgets on a page, recognised by the
/// distinctive fill color their appearance is painted with.
/// </summary>
public static class SignatureAnchorLocator
{
    /// <summary>
    /// Red and green must be within 0.002 of 1. Blue must be within 0.002 of 0xFE / 255 ≈ 0.99608,
    /// that is, about 0.99408 to 0.99808. Pure white, with blue off by about 0.0039, does not
    /// match.
    /// </summary>
    private const double AnchorRed = 1.0d;
    private const double AnchorGreen = 1.0d;
    private const double AnchorBlue = 0xFE / 255.0d;
    private const double ColorTolerance = 0.002d;
    /// <summary>
    /// These limits are in transformed page units and are checked by IsPlausibleAnchor: width at
    /// least 40, height from 4 to 80 inclusive.
    /// </summary>
    private const double MinWidth = 40d;
    private const double MinHeight = 4d;
    private const double MaxHeight = 80d;

    /// <summary>
    /// A box whose lower-left corner is never right of or above its upper-right corner, as
    /// TransformRect ensures.
    /// </summary>
    public sealed class AnchorRect
    {
        public AnchorRect(double llx, double lly, double urx, double ury)
        {
            Llx = llx;
            Lly = lly;
            Urx = urx;
            Ury = ury;
        }

        public double Llx { get; }
        public double Lly { get; }
        public double Urx { get; }
        public double Ury { get; }
    }

    /// <summary>
    /// Returns the signature-widget anchor rectangle(s) on the given page, in PDF content
    /// coordinates (points, lower-left origin), ordered left-to-right.
    /// </summary>
    public static IReadOnlyList<AnchorRect> LocateAnchors(PdfPage page)
    {
        byte[] stream;
        try
        {
            // Joins the page's content into one stream and reads its unfiltered bytes. Any failure
            // here gives an empty list instead of an exception.
            stream = page.Contents.CreateSingleContent().Stream.UnfilteredValue;
        }
        catch (Exception)
        {
            return Array.Empty<AnchorRect>();
        }

        List<AnchorRect> anchors = new List<AnchorRect>();
        Matrix ctm = Matrix.Identity;
        Stack<Matrix> stack = new Stack<Matrix>();

        // The fill color starts as black. Color set by any operator other than rg or g is not
        // tracked, so the last rg or g value stays in force.
        double fillR = 0, fillG = 0, fillB = 0;
        List<AnchorRect> pending = new List<AnchorRect>();
        // Holds the operands seen since the last operator. Every non-number token clears it, so
        // each operator reads only the numbers directly before it.
        List<double> numbers = new List<double>();

        foreach (string token in Tokenize(stream))
        {
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                numbers.Add(number);
                continue;
            }

            switch (token)
            {
                case "q":
                    stack.Push(ctm);
                    break;

                case "Q":
                    // A Q with nothing saved leaves the matrix as it is.
                    if (stack.Count > 0)
                    {
                        ctm = stack.Pop();
                    }
                    break;

                case "cm":
                    if (numbers.Count >= 6)
                    {
                        int i = numbers.Count - 6;
                        // The new matrix is applied before the existing one. Suppose ctm
                        // translates by (100, 200) and the operands are 2 0 0 2 0 0. The result
                        // has a = d = 2, e = 100, f = 200, so the point (10, 10) lands at (120,
                        // 220).
                        ctm = Matrix.Multiply(
                            new Matrix(numbers[i], numbers[i + 1], numbers[i + 2],
                                numbers[i + 3], numbers[i + 4], numbers[i + 5]),
                            ctm);
                    }
                    break;

                case "rg":
                    if (numbers.Count >= 3)
                    {
                        fillR = numbers[numbers.Count - 3];
                        fillG = numbers[numbers.Count - 2];
                        fillB = numbers[numbers.Count - 1];
                    }
                    break;

                case "g":
                    if (numbers.Count >= 1)
                    {
                        double gray = numbers[numbers.Count - 1];
                        fillR = gray;
                        fillG = gray;
                        fillB = gray;
                    }
                    break;

                case "re":
                    if (numbers.Count >= 4)
                    {
                        int i = numbers.Count - 4;
                        // The rectangle is transformed with the matrix in force now, so a cm
                        // between re and the fill does not move it.
                        pending.Add(TransformRect(ctm, numbers[i], numbers[i + 1], numbers[i + 2], numbers[i + 3]));
                    }
                    break;

                case "f":
                case "f*":
                case "F":
                case "b":
                case "b*":
                case "B":
                case "B*":
                    // Color is tested at paint time, so the last rg or g before the paint operator
                    // decides for all pending rectangles together.
                    if (IsAnchorColor(fillR, fillG, fillB))
                    {
                        foreach (AnchorRect rect in pending)
                        {
                            if (IsPlausibleAnchor(rect))
                            {
                                anchors.Add(rect);
                            }
                        }
                    }
                    // Pending rectangles are dropped after every paint, matching or not, so each
                    // rectangle is considered for one paint only.
                    pending.Clear();
                    break;

                case "n":
                case "S":
                case "s":
                    pending.Clear();
                    break;
            }

            numbers.Clear();
        }

        anchors.Sort((a, b) => a.Llx.CompareTo(b.Llx));
        return anchors;
    }

    private static bool IsAnchorColor(double r, double g, double b)
    {
        return Math.Abs(r - AnchorRed) <= ColorTolerance
               && Math.Abs(g - AnchorGreen) <= ColorTolerance
               && Math.Abs(b - AnchorBlue) <= ColorTolerance;
    }

    private static bool IsPlausibleAnchor(AnchorRect rect)
    {
        double width = rect.Urx - rect.Llx;
        double height = rect.Ury - rect.Lly;
        return width >= MinWidth && height >= MinHeight && height <= MaxHeight;
    }

    private static AnchorRect TransformRect(Matrix ctm, double x, double y, double width, double height)
    {
        (double ax, double ay) = ctm.Transform(x, y);
        (double bx, double by) = ctm.Transform(x + width, y + height);
        // Two opposite corners are transformed and then normalized with min and max, so a negative
        // width or a flipping scale still gives an ordered box. For example, re 0 0 -50 10 under
        // the identity gives (-50, 0) to (0, 10).
        return new AnchorRect(Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by));
    }

    /// <summary>
    /// An affine matrix in a b c d e f order that maps (x, y) to (a x + c y + e, b x + d y + f).
    /// </summary>
    private readonly struct Matrix
    {
        private readonly double a, b, c, d, e, f;

        public Matrix(double a, double b, double c, double d, double e, double f)
        {
            this.a = a; this.b = b; this.c = c; this.d = d; this.e = e; this.f = f;
        }

        public static Matrix Identity => new Matrix(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// The result applies first, then then. Its e and f carry first's translation through
        /// then's linear part before adding then's own translation.
        /// </summary>
        public static Matrix Multiply(Matrix first, Matrix then)
        {
            return new Matrix(
                first.a * then.a + first.b * then.c,
                first.a * then.b + first.b * then.d,
                first.c * then.a + first.d * then.c,
                first.c * then.b + first.d * then.d,
                first.e * then.a + first.f * then.c + then.e,
                first.e * then.b + first.f * then.d + then.f);
        }

        public (double X, double Y) Transform(double x, double y)
        {
            return (a * x + c * y + e, b * x + d * y + f);
        }
    }

    /// <summary>
    /// Tokenizes a PDF content stream, skipping <c>(...)</c> string bodies, <c>&lt;...&gt;</c>
    /// hex/dictionary bodies, and <c>%</c> comments so letters inside them are never
    /// mistaken for operators.
    /// </summary>
    private static IEnumerable<string> Tokenize(byte[] content)
    {
        StringBuilder token = new StringBuilder();
        int i = 0;
        int length = content.Length;

        while (i < length)
        {
            char ch = (char)content[i];

            if (ch == '(')
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                int depth = 1;
                i++;
                while (i < length && depth > 0)
                {
                    char sc = (char)content[i];
                    // A backslash skips the next byte, so an escaped parenthesis never changes the
                    // depth. Unescaped inner pairs nest, as in (a (b) c).
                    if (sc == '\\')
                    {
                        i += 2;
                        continue;
                    }

                    if (sc == '(')
                    {
                        depth++;
                    }
                    else if (sc == ')')
                    {
                        depth--;
                    }

                    i++;
                }
                continue;
            }

            if (ch == '<')
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                // A << pair opens a dictionary, and nested << and >> pairs inside it are counted.
                // A single < starts a hex string that ends at the next >, and the index then steps
                // past that >.
                bool isDict = i + 1 < length && content[i + 1] == '<';
                if (isDict)
                {
                    int depth = 1;
                    i += 2;
                    while (i < length && depth > 0)
                    {
                        if (content[i] == '<' && i + 1 < length && content[i + 1] == '<')
                        {
                            depth++;
                            i += 2;
                            continue;
                        }

                        if (content[i] == '>' && i + 1 < length && content[i + 1] == '>')
                        {
                            depth--;
                            i += 2;
                            continue;
                        }

                        i++;
                    }
                }
                else
                {
                    while (i < length && content[i] != '>')
                    {
                        i++;
                    }

                    i++;
                }
                continue;
            }

            if (ch == '/')
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                i++;
                // The name is consumed up to the next delimiter or whitespace and is never
                // emitted, so name operands never reach the interpreter.
                while (i < length && !IsDelimiterOrWhitespace((char)content[i]))
                {
                    i++;
                }
                continue;
            }

            if (ch == '%')
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                while (i < length && content[i] != '\n' && content[i] != '\r')
                {
                    i++;
                }
                continue;
            }

            // Brackets only end the current token; array contents are still emitted one token at a
            // time.
            if (ch == '[' || ch == ']')
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                i++;
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                i++;
                continue;
            }

            // Any other byte, including a lone ) or >, is cast straight to a char and added to the
            // current token.
            token.Append(ch);
            i++;
        }

        if (token.Length > 0)
        {
            yield return token.ToString();
        }
    }

    private static bool IsDelimiterOrWhitespace(char ch)
    {
        return char.IsWhiteSpace(ch)
               || ch == '(' || ch == ')' || ch == '<' || ch == '>'
               || ch == '[' || ch == ']' || ch == '/' || ch == '%';
    }
}
