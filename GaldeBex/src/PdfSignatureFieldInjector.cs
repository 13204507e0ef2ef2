using System.Collections.Generic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace GaldeBex;

/// <summary>
/// Injects empty, unsigned AcroForm signature fields into the last page of a rendered PDF:
/// SignedBy, ReviewedBy and ApprovedBy. The fields are flagged for printing, so the report can be
/// signed before filing.
/// </summary>
public static class PdfSignatureFieldInjector
{
    /// <summary>
    /// Rectangle layout of one field slot, in points from the top-left of the page.
    /// </summary>
    public sealed class SignatureSlot
    {
        public SignatureSlot(string fieldName, double left, double top, double width, double height)
        {
            FieldName = fieldName;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public string FieldName { get; }

        public double Left { get; }

        public double Top { get; }

        public double Width { get; }

        public double Height { get; }
    }

    /// <summary>
    /// Default slot layout used when the page's signature anchors cannot be located: three fields,
    /// 172 pt wide and 30 pt high, side by side 688 pt from the top of the page.
    /// </summary>
    public static IReadOnlyList<SignatureSlot> DefaultSlots { get; } = new[]
    {
        new SignatureSlot("SignedBy", 36.0, 688.0, 172.0, 30.0),
        new SignatureSlot("ReviewedBy", 220.0, 688.0, 172.0, 30.0),
        new SignatureSlot("ApprovedBy", 404.0, 688.0, 172.0, 30.0),
    };

    private static readonly string[] FieldNames = { "SignedBy", "ReviewedBy", "ApprovedBy" };

    /// <summary>
    /// Reads the finished PDF, appends one unsigned signature widget annotation per slot to the last
    /// page, registers the fields in the document's AcroForm, and saves the file in place.
    /// </summary>
    /// <remarks>
    /// When explicit slots are given they are used as they are. Otherwise the field geometry is
    /// located on the last page with <see cref="SignatureAnchorLocator"/>, falling back to
    /// <see cref="DefaultSlots"/> when the anchors are not found.
    /// </remarks>
    public static void InjectSignatureFields(string pdfFilePath, IReadOnlyList<SignatureSlot>? slots = null)
    {
        // The file is opened for modification and saved back to the same path, so it is
        // overwritten in place.
        using (PdfDocument doc = PdfReader.Open(pdfFilePath, PdfDocumentOpenMode.Modify))
        {
            // The document must have at least one page. With none, the index is -1 and the lookup
            // throws.
            PdfPage lastPage = doc.Pages[doc.Pages.Count - 1];
            double pageHeight = lastPage.Height.Point;

            // Resolve field rectangles in native PDF coordinates (bottom-left origin).
            List<(string Name, double Llx, double Lly, double Urx, double Ury)> rects
                = new List<(string, double, double, double, double)>();

            IReadOnlyList<SignatureAnchorLocator.AnchorRect>? located
                = slots == null ? SignatureAnchorLocator.LocateAnchors(lastPage) : null;
            // Located rects are paired with FieldNames by position. If the count is not exactly
            // three, the whole result is dropped and DefaultSlots is used.
            if (located != null && located.Count == FieldNames.Length)
            {
                for (int i = 0; i < located.Count; i++)
                {
                    rects.Add((FieldNames[i], located[i].Llx, located[i].Lly, located[i].Urx, located[i].Ury));
                }
            }
            else
            {
                // Explicit slots, or anchors unavailable: use the slot layout.
                foreach (SignatureSlot slot in slots ?? DefaultSlots)
                {
                    double llx = slot.Left;
                    // Slots are measured from the top and PDF space from the bottom. On a 792 pt
                    // page, the first default slot (Top 688, Height 30) becomes Rect 36, 74, 208,
                    // 104.
                    double ury = pageHeight - slot.Top;
                    rects.Add((slot.FieldName, llx, ury - slot.Height, llx + slot.Width, ury));
                }
            }

            PdfCatalog catalog = doc.Internals.Catalog;
            // An existing AcroForm and its Fields array are reused, so fields already in the
            // document stay registered.
            PdfDictionary acroForm = catalog.Elements.GetDictionary("/AcroForm");
            if (acroForm == null)
            {
                acroForm = new PdfDictionary(doc);
                doc.Internals.AddObject(acroForm);
                catalog.Elements["/AcroForm"] = acroForm.Reference;
            }

            PdfArray fields = acroForm.Elements.GetArray("/Fields");
            if (fields == null)
            {
                fields = new PdfArray(doc);
                acroForm.Elements["/Fields"] = fields;
            }

            // This overwrites any SigFlags value already present.
            acroForm.Elements["/SigFlags"] = new PdfInteger(3); // SignaturesExist | AppendOnly

            PdfArray annots = lastPage.Elements.GetArray("/Annots");
            if (annots == null)
            {
                annots = new PdfArray(doc);
                lastPage.Elements["/Annots"] = annots;
            }

            // Nothing checks existing field names, so each call appends another SignedBy,
            // ReviewedBy and ApprovedBy set.
            foreach ((string name, double llx, double lly, double urx, double ury) in rects)
            {
                // One dictionary serves as both the field and its widget annotation, so the same
                // indirect reference goes into Fields and the page's Annots. It must be added to
                // the document before Reference is used.
                PdfDictionary field = new PdfDictionary(doc);
                doc.Internals.AddObject(field);
                field.Elements["/FT"] = new PdfName("/Sig");
                field.Elements["/T"] = new PdfString(name);
                field.Elements["/Type"] = new PdfName("/Annot");
                field.Elements["/Subtype"] = new PdfName("/Widget");
                field.Elements["/F"] = new PdfInteger(4); // Print

                PdfArray rect = new PdfArray(doc);
                rect.Elements.Add(new PdfReal(llx));
                rect.Elements.Add(new PdfReal(lly));
                rect.Elements.Add(new PdfReal(urx));
                rect.Elements.Add(new PdfReal(ury));
                field.Elements["/Rect"] = rect;

                field.Elements["/P"] = lastPage.Reference;
                fields.Elements.Add(field.Reference);
                annots.Elements.Add(field.Reference);
            }

            doc.Save(pdfFilePath);
        }
    }

    /// <summary>
    /// Reports whether the PDF's AcroForm contains a signature field.
    /// </summary>
    public static bool HasSignatureFields(string pdfFilePath)
    {
        using (PdfDocument doc = PdfReader.Open(pdfFilePath, PdfDocumentOpenMode.Import))
        {
            PdfDictionary acroForm = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            // A missing AcroForm or Fields array means there are no signature fields.
            PdfArray fields = acroForm?.Elements.GetArray("/Fields");
            if (fields == null)
            {
                return false;
            }

            foreach (PdfItem item in fields.Elements)
            {
                // Fields entries may be indirect references or direct dictionaries, and both are
                // resolved. Only top-level entries are checked, not their Kids.
                PdfDictionary? field = (item is PdfReference reference ? reference.Value as PdfDictionary : null)
                    ?? item as PdfDictionary;
                if (field != null && field.Elements.GetName("/FT") == "/Sig")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
