// Stand-in for Word's automation (Microsoft.Office.Interop.Word): Word cannot run here and its
// interop package is not to be had, so these classes do on the .docx itself, through the Open XML
// SDK, what WordGenerator.InsertImageBookmarks asks of Word. Only the members it calls are here.
using BookmarkReplacerUtility;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Stand-in for Word itself; there is no process to start or to quit.
    /// </summary>
    public class Application
    {
        public Documents Documents { get; } = new Documents();

        public void Quit()
        {
        }
    }

    public class Documents
    {
        /// <summary>
        /// Opens the package for writing; it stays open until the document is closed.
        /// </summary>
        public Document Open(string fileName)
        {
            return new Document(WordprocessingDocument.Open(fileName, true));
        }
    }

    public class Document
    {
        private readonly WordprocessingDocument package;

        internal Document(WordprocessingDocument package)
        {
            this.package = package;
            InlineShapes = new InlineShapes(package.MainDocumentPart);
        }

        /// <summary>
        /// The content controls (w:sdt) of the body, taken as a list so that the pictures put in
        /// while they are enumerated do not disturb the enumeration.
        /// </summary>
        public ContentControls ContentControls
        {
            get
            {
                return new SdtContentControls(package.MainDocumentPart.Document.Body.Descendants<SdtElement>()
                    .Select(sdt => (ContentControl)new SdtContentControl(sdt)).ToList());
            }
        }

        public InlineShapes InlineShapes { get; }

        public void Save()
        {
            package.Save();
        }

        public void Close()
        {
            package.Dispose();
        }
    }

    /// <summary>
    /// Stands for the content of one content control.
    /// </summary>
    public class Range
    {
        internal Range(SdtElement control)
        {
            Control = control;
        }

        internal SdtElement Control { get; }
    }

    internal class SdtContentControls : ContentControls
    {
        private readonly List<ContentControl> controls;

        internal SdtContentControls(List<ContentControl> controls)
        {
            this.controls = controls;
        }

        public IEnumerator GetEnumerator()
        {
            return controls.GetEnumerator();
        }
    }

    internal class SdtContentControl : ContentControl
    {
        private readonly SdtElement sdt;

        internal SdtContentControl(SdtElement sdt)
        {
            this.sdt = sdt;
        }

        public Range Range
        {
            get { return new Range(sdt); }
        }

        /// <summary>
        /// The value of w:sdtPr/w:tag; null when the control has no tag.
        /// </summary>
        public string Tag
        {
            get { return sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value; }
            set
            {
                var properties = sdt.SdtProperties ?? sdt.PrependChild(new SdtProperties());
                (properties.GetFirstChild<Tag>() ?? properties.AppendChild(new Tag())).Val = value;
            }
        }
    }

    public class InlineShapes
    {
        private readonly MainDocumentPart mainPart;

        internal InlineShapes(MainDocumentPart mainPart)
        {
            this.mainPart = mainPart;
        }

        /// <summary>
        /// Embeds the picture file as an image part and puts an inline picture of it, at its pixel
        /// size (9525 EMUs a pixel), in place of the content of the control that range stands for.
        /// The picture is always embedded, as the only caller asks.
        /// </summary>
        public void AddPicture(string fileName, ref object linkToFile, ref object saveWithDocument, ref object range)
        {
            long cx, cy;
            ImagePart imagePart;
            using (var image = new System.Drawing.Bitmap(fileName))
            {
                cx = image.Width * 9525L;
                cy = image.Height * 9525L;
                imagePart = mainPart.AddImagePart(ExcelGenerator.GetImageType(image.RawFormat));
            }
            using (var stream = File.OpenRead(fileName))
            {
                imagePart.FeedData(stream);
            }

            var id = (uint)mainPart.Document.Body.Descendants<DW.DocProperties>().Count() + 1;
            var run = new Run(new Drawing(
                new DW.Inline(
                    new DW.Extent { Cx = cx, Cy = cy },
                    new DW.DocProperties { Id = id, Name = "Picture " + id },
                    new A.Graphic(new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = 0U, Name = Path.GetFileName(fileName) },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = mainPart.GetIdOfPart(imagePart) },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))));

            var control = ((Range)range).Control;
            var content = control.ChildElements.First(e => e.LocalName == "sdtContent");
            content.RemoveAllChildren();
            // A block control holds paragraphs, so the picture keeps one paragraph around it.
            content.AppendChild(control is SdtBlock ? new Paragraph(run) : (OpenXmlElement)run);
        }
    }
}
