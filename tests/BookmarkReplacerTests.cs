/*
 * Runs the bookmark-replacer program under mono against the templates in the test data folder and
 * checks what it leaves behind. A CheckValues test reads the JSON array of role names the program
 * prints. A ReplaceValues test opens the file the program wrote with the Open XML SDK and inspects
 * its parts. Check and Replace both assert exit code 0 before returning, so a failed run ends the
 * test there. xUnit builds a new instance for each test, so each test gets its own result folder.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace Bauantrag.Tests
{
    public class BookmarkReplacerTests
    {
        /// <summary>
        /// Cli.Run resolves this name inside the test output folder, so the program must be built
        /// there.
        /// </summary>
        private const string Exe = "OpenXmlBookmarkReplacer.exe";
        /// <summary>
        /// Named by a new GUID under the temporary path, so result files of different tests never
        /// land in the same folder.
        /// </summary>
        private readonly string resultDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Passes the template's full path and a JSON map from role to candidate names, then
        /// decodes the printed UTF-8 bytes as a JSON array of the roles found.
        /// </summary>
        private static string[] Check(string type, string template, string json)
        {
            // A null working directory makes Cli.Run start the program in the test output folder.
            var (exitCode, output) = Cli.Run(Exe, null, "CheckValues", type, Cli.Data(template), json);
            Assert.Equal(0, exitCode);
            return JsonConvert.DeserializeObject<string[]>(Encoding.UTF8.GetString(output));
        }

        /// <summary>
        /// The result file takes the template's extension, so vorlage.xlsx gives result.xlsx. The
        /// optional image arguments, a picture path and then a marker, go after the JSON.
        /// </summary>
        private string Replace(string type, string template, string json, params string[] image)
        {
            var resultFile = "result" + Path.GetExtension(template);
            var args = new[] { "ReplaceValues", type, Cli.Data(template), resultDir, resultFile, json }.Concat(image).ToArray();
            Assert.Equal(0, Cli.Run(Exe, null, args).ExitCode);
            return Path.Combine(resultDir, resultFile);
        }

        /// <summary>
        /// Reads a part's whole stream into memory so that it can be compared byte for byte with
        /// the image file that was embedded.
        /// </summary>
        private static byte[] Bytes(OpenXmlPart part)
        {
            using (var stream = part.GetStream())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void CheckValuesWordFindsRolesByBookmarksInHeaderBodyAndFooterWithCase()
        {
            // Bauherr must be found through its second name even though "x" comes first, so any
            // one matching name is enough. Klein uses the same name in lower case and must not be
            // found, so the Word lookup respects case. The roles are sorted before comparing, so
            // their printed order is not checked.
            var roles = Check("word", "vorlage.docx", "{\"Projekt\":[\"Projekt\"],\"Bauherr\":[\"x\",\"BH_Name\"],\"Datum\":[\"Datum\"],\"Klein\":[\"bh_name\"],\"Fehlt\":[\"Nichts\"]}");

            Assert.Equal(new[] { "Bauherr", "Datum", "Projekt" }, roles.OrderBy(r => r));
        }

        [Fact]
        public void CheckValuesExcelFindsRolesByAbsoluteDefinedNamesWithoutCase()
        {
            // Here the lower-case name must find Bauherr, so the Excel lookup ignores case.
            // Relativ must be left out, as the test name says only absolute defined names count.
            var roles = Check("excel", "vorlage.xlsx", "{\"Bauherr\":[\"bh_name\"],\"Relativ\":[\"Relativ\"],\"Fehlt\":[\"Nichts\"]}");

            Assert.Equal(new[] { "Bauherr" }, roles);
        }

        [Fact]
        public void ReplaceValuesWordFillsFormFieldsInHeaderBodyAndFooter()
        {
            // The address value holds an escaped newline in the JSON. Nothing is given for
            // paragraph 0, so it must keep its placeholder. Notiz matches no field, and paragraph
            // 3 must stay as it was.
            var result = Replace("word", "vorlage.docx", "{\"Projekt\":\"P-1\",\"BH_Anschrift\":\"Lindenweg 7\\n53773 Hennef\",\"EV_Name\":\"Anna Kramer\",\"Notiz\":\"nein\",\"Datum\":\"01.02.2026\"}");

            using (var doc = WordprocessingDocument.Open(result, false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                // Form-field code text shows up in InnerText as " FORMTEXT ", so it is removed to
                // compare only the visible text.
                Assert.Equal("Projekt: P-1", doc.MainDocumentPart.HeaderParts.Single().RootElement.InnerText.Replace(" FORMTEXT ", ""));
                Assert.Equal("Datum: 01.02.2026", doc.MainDocumentPart.FooterParts.Single().RootElement.InnerText.Replace(" FORMTEXT ", ""));
                var paragraphs = body.Elements<Paragraph>().ToList();
                Assert.Equal("Bauherr: _____", paragraphs[0].InnerText.Replace(" FORMTEXT ", ""));
                var address = paragraphs[1].Elements<Run>().Single(r => r.Elements<Text>().Any(t => t.Text.StartsWith("Lindenweg")));
                // The newline must become a Break element between two Text elements inside one
                // run, which maps to the empty string in the middle.
                Assert.Equal(new[] { "Lindenweg 7", "", "53773 Hennef" }, address.ChildElements.Select(e => e is Break ? "" : e.InnerText));
                Assert.Equal("Anna Kramer", paragraphs[2].InnerText.Replace(" FORMTEXT ", ""));
                Assert.Equal("ohne Feld", paragraphs[3].InnerText);
            }
        }

        [Fact]
        public void ReplaceValuesExcelWritesSharedStringsReusingExistingOnes()
        {
            var result = Replace("excel", "vorlage.xlsx", "{\"bh_name\":\"Bauherr\",\"EV_Name\":\"Anna\",\"Relativ\":\"nein\"}");

            using (var doc = SpreadsheetDocument.Open(result, false))
            {
                var strings = doc.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<S.SharedStringItem>().Select(i => i.InnerText).ToList();
                var cells = doc.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<S.Cell>()).ToDictionary(c => c.CellReference.Value, c => c.CellValue?.Text);
                // The table must end up with exactly these two strings in this order. B2 holds
                // index 0 and A1 holds index 1 as text.
                Assert.Equal(new[] { "Bauherr", "Anna" }, strings);
                Assert.Equal("0", cells["B2"]);
                Assert.Equal("1", cells["A1"]);
                // The cell behind the relative name must have no CellValue after the run.
                Assert.Null(cells["B4"]);
            }
        }

        [Fact]
        public void ReplaceValuesWordPutsThePictureInEveryControlTaggedWithTheMarker()
        {
            // The two extra arguments are the picture path and the marker tag that says which
            // content controls receive it.
            var result = Replace("word", "vorlage.docx", "{\"BH_Name\":\"Jürgen Weiß\"}", Cli.Data("logo.png"), "Logo");

            using (var doc = WordprocessingDocument.Open(result, false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                Assert.Contains("Jürgen Weiß", body.InnerText);
                // Groups the body's content controls by tag. Any control without a tag would make
                // this lambda throw.
                var controls = body.Descendants<SdtElement>().ToLookup(s => s.SdtProperties.GetFirstChild<Tag>().Val.Value);
                Assert.Equal(2, controls["Logo"].Count());
                foreach (var control in controls["Logo"])
                {
                    var blip = control.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single();
                    // Both controls must point, through their Blip's relationship id, to a part
                    // whose bytes equal the source file.
                    Assert.Equal(File.ReadAllBytes(Cli.Data("logo.png")), Bytes(doc.MainDocumentPart.GetPartById(blip.Embed)));
                }
                Assert.Equal("Unterschrift hier", controls["Unterschrift"].Single().InnerText);
                // A control with another tag keeps its text and gets no picture.
                Assert.Empty(controls["Unterschrift"].Single().Descendants<Drawing>());
            }
        }

        [Fact]
        public void ReplaceValuesExcelAnchorsThePictureAtTheMarkersTopLeftCell()
        {
            // The marker is given as "LOGO" while the Word test uses "Logo".
            var result = Replace("excel", "vorlage.xlsx", "{\"BH_Name\":\"Weiß\"}", Cli.Data("logo.png"), "LOGO");

            using (var doc = SpreadsheetDocument.Open(result, false))
            {
                // Finds the sheet by its displayed name and follows its relationship id to the
                // worksheet part.
                var sheet = (WorksheetPart)doc.WorkbookPart.GetPartById(doc.WorkbookPart.Workbook.Descendants<S.Sheet>().Single(s => s.Name == "Tabelle 1").Id);
                var anchor = sheet.DrawingsPart.WorksheetDrawing.Elements<Xdr.OneCellAnchor>().Single();
                // Anchor marker column and row ids are zero-based, so 3 and 4 mean cell D5.
                Assert.Equal("3", anchor.FromMarker.ColumnId.Text);
                Assert.Equal("4", anchor.FromMarker.RowId.Text);
                Assert.Equal(File.ReadAllBytes(Cli.Data("logo.png")), Bytes(sheet.DrawingsPart.ImageParts.Single()));
            }
        }

        [Fact]
        public void ReplaceValuesExcelCreatesMissingCellsSkipsForeignNamesAndKeepsSheetOrder()
        {
            // Copies the template into the result folder and alters it there, so the shared data
            // file stays unchanged.
            var template = Path.Combine(resultDir, "luecken.xlsx");
            File.Copy(Cli.Data("vorlage.xlsx"), template);
            using (var doc = SpreadsheetDocument.Open(template, true))
            {
                var sheet = ((WorksheetPart)doc.WorkbookPart.GetPartById("rId1")).Worksheet;
                sheet.Descendants<S.Cell>().Single(c => c.CellReference == "B3").Remove();
                sheet.Append(new S.WorksheetExtensionList());
                // Adds one name that points into an external workbook and one that points to a
                // sheet the workbook lacks. The run must still exit with 0.
                doc.WorkbookPart.Workbook.DefinedNames.Append(new S.DefinedName("[1]Extern!$A$1") { Name = "Extern" }, new S.DefinedName("Nirgends!$A$1") { Name = "Fremd" });
            }

            var result = Replace("excel", template, "{\"BH_Ort\":\"Hennef\"}", Cli.Data("logo.png"), "Logo");

            using (var doc = SpreadsheetDocument.Open(result, false))
            {
                var sheet = ((WorksheetPart)doc.WorkbookPart.GetPartById("rId1")).Worksheet;
                var row = sheet.Descendants<S.Row>().Single(r => r.RowIndex == 3);
                // B3 was removed from the template, so the program must create it again inside row
                // 3 and point it at the shared string of the new value.
                var index = int.Parse(row.Elements<S.Cell>().Single(c => c.CellReference == "B3").CellValue.Text);
                Assert.Equal("Hennef", doc.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<S.SharedStringItem>().ElementAt(index).InnerText);
                // The drawing element must come after sheetData and before extLst, which is the
                // order the SpreadsheetML schema requires.
                Assert.Equal(new[] { "sheetData", "drawing", "extLst" }, sheet.ChildElements.Select(e => e.LocalName));
            }
        }

        [Fact]
        public void ChecksBeforeTheWorkEndWithTheirExitCodes()
        {
            var docx = Cli.Data("vorlage.docx");
            var png = Cli.Data("logo.png");
            // Each failure must end with its own exit code: 1 for a wrong argument count, such as
            // a picture without a marker; 2 for a missing template; 3 for a missing result folder;
            // 4 for bad JSON; 6 for a command in the wrong case; 7 for a missing picture; 8 for a
            // blank marker.
            Assert.Equal(1, Cli.Run(Exe, null, "CheckValues").ExitCode);
            Assert.Equal(1, Cli.Run(Exe, null, "ReplaceValues", "word", docx, resultDir, "r.docx", "{}", png).ExitCode);
            Assert.Equal(2, Cli.Run(Exe, null, "CheckValues", "word", Cli.Data("fehlt.docx"), "{}").ExitCode);
            Assert.Equal(3, Cli.Run(Exe, null, "ReplaceValues", "word", docx, Path.Combine(resultDir, "fehlt"), "r.docx", "{}").ExitCode);
            Assert.Equal(4, Cli.Run(Exe, null, "CheckValues", "word", docx, "{kein json").ExitCode);
            Assert.Equal(6, Cli.Run(Exe, null, "checkvalues", "word", docx, "{}").ExitCode);
            Assert.Equal(7, Cli.Run(Exe, null, "ReplaceValues", "word", docx, resultDir, "r.docx", "{}", Cli.Data("fehlt.png"), "Logo").ExitCode);
            Assert.Equal(8, Cli.Run(Exe, null, "ReplaceValues", "word", docx, resultDir, "r.docx", "{}", png, " ").ExitCode);
        }
    }
}
