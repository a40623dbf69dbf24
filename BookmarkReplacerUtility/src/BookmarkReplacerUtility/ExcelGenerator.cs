using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BookmarkReplacerUtility
{
    public class ExcelGenerator : BaseGenerator
    {
        /// <summary>
        /// Checks for Key Existence in document
        /// </summary>
        /// <param name="values"></param>
        /// <param name="filePath"></param>
        /// <returns>Roles with a value matching a defined name in the document</returns>
        protected override HashSet<string> CheckFileForRoles(Dictionary<string, string[]> values, string filePath)
        {
            HashSet<string> foundRoles = new HashSet<string>();
            using (SpreadsheetDocument spreadSheet = SpreadsheetDocument.Open(filePath, false))
            {
                // A workbook with no DefinedNames element yields an empty set.
                if (!spreadSheet.WorkbookPart.Workbook.ChildElements.Any(element => element is DefinedNames))
                {
                    return foundRoles;
                }

                List<DefinedNameVal> definedNames = GetDefinedNameValues(spreadSheet);

                // Convert all existing keys to lower,
                // cycle through all of the provided keys and see if there is a match.
                // Convert defined name values to lower case for comparison purposes.
                IEnumerable<string> lowerCaseDefinedNames = definedNames.Select(dnv => dnv.Key.ToLower());

                foreach (string definedName in lowerCaseDefinedNames)
                {
                    // Get all of the provided roles
                    foreach (KeyValuePair<string, string[]> role in values)
                    {
                        // If the provided role matches the defined name, add it to the hash set
                        // Convert to lower case to compare
                        if (role.Value.Select(val => val.ToLower()).Contains(definedName))
                        {
                            foundRoles.Add(role.Key);
                        }
                    }
                }
            }
            return foundRoles;
        }

        /// <summary>
        /// Inserts data into key locations
        /// </summary>
        /// <param name="values"></param>
        /// <param name="filePath"></param>
        protected override void InsertTextBookmarks(IDictionary<string, string> values, string filePath)
        {
            // Open and inster text at specified location
            using (SpreadsheetDocument spreadSheet = SpreadsheetDocument.Open(filePath, true))
            {
                SharedStringTablePart sstpart;
                if (spreadSheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().Count() > 0)
                {
                    sstpart = spreadSheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().First();
                }
                // no SharedStringTablePart is not obvious in calamine but exist
                else
                {
                    sstpart = spreadSheet.WorkbookPart.AddNewPart<SharedStringTablePart>();
                }

                List<DefinedNameVal> definedNames = GetDefinedNameValues(spreadSheet);

                foreach (DefinedNameVal name in definedNames)
                {
                    // Check if defined name is defined in the provided input object
                    if (values.Keys.Any(x => x.ToUpper() == name.Key.ToUpper()))
                    {
                        // The worksheet is looked up only for names that are used, so names on
                        // other workbooks or missing sheets do not matter. First() throws for such
                        // a name when it is used.
                        WorksheetPart workSheetpart = GetWorkSheetPart(spreadSheet.WorkbookPart, name);

                        // Open the specified cell, or create it when the sheet XML has none
                        Cell cell = GetCell(workSheetpart, name.StartColumn, name.StartRow) ?? InsertCell(workSheetpart, name.StartColumn, name.StartRow);

                        // Get the injected value
                        int index = InsertSharedStringItem(values.FirstOrDefault(x => x.Key.ToUpper() == name.Key.ToUpper()).Value, sstpart);

                        // With the SharedString data type, the cell value is the index into the
                        // shared string table, not the text itself.
                        cell.CellValue = new CellValue(index.ToString());
                        cell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                    }
                }
                // The changes are written only here, after every name has been processed.
                spreadSheet.Save();
            }
        }

        /// <summary>
        /// Insert image anywhere that a defined name is used.  If one does not exist, exceptions are thrown.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="imagePath"></param>
        /// <param name="imageMarker"></param>
        protected override void InsertImageBookmarks(string filePath, string imagePath, string imageMarker)
        {
            using (SpreadsheetDocument spreadSheet = SpreadsheetDocument.Open(filePath, true))
            {
                // If there are no defined name elements, exit as there are no markers to search
                if (!spreadSheet.WorkbookPart.Workbook.ChildElements.Any(element => element is DefinedNames))
                {
                    return;
                }

                List<DefinedNameVal> definedValues = GetDefinedNameValues(spreadSheet);

                // Find any defined value that matches the image marker and insert image into position specified
                // There could be multiple defined names with the same marker.
                foreach (DefinedNameVal name in definedValues.Where(name => name.Key.ToUpper() == imageMarker.ToUpper()))
                {
                    WorksheetPart workSheetpart = GetWorkSheetPart(spreadSheet.WorkbookPart, name);

                    // The start row must be numeric text, otherwise int.Parse throws.
                    int startRow = int.Parse(name.StartRow);
                    int? colNumber = GetColumnIndex(name.StartColumn);

                    if (colNumber == null)
                    {
                        throw new Exception("No column exists.");
                    }

                    // The image is anchored at the top-left corner of the named start cell, at its
                    // native size.
                    AddImage(workSheetpart, imagePath, colNumber.Value, startRow);
                }
            }
        }

        #region Unused Methods
        /// <summary>
        /// Replaces image at an already existing image at a marker location.
        /// Currently unused, but could be useful if Excel become imcompatible with different sized
        /// images or if images need to be inserted over an already existing image.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="imagePath"></param>
        /// <param name="imageMarker"></param>
        protected void InsertImageBookmarksReplace(string filePath, string imagePath, string imageMarker)
        {
            using (SpreadsheetDocument spreadSheet = SpreadsheetDocument.Open(filePath, true))
            {
                // Find all of the images containing the correct picture nonvisual
                // and replace one at a time.
                foreach (WorksheetPart worksheetPart in spreadSheet.WorkbookPart.GetPartsOfType<WorksheetPart>())
                {
                    DrawingsPart drawingPart = worksheetPart.DrawingsPart;
                    if (drawingPart != null)
                    {
                        // Only pictures inside two-cell anchors are searched. Pictures in one-cell
                        // anchors, such as those added by AddImage, are not found here.
                        IEnumerable<DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture> pictures = drawingPart.WorksheetDrawing.ChildElements.OfType<DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor>().SelectMany(a => a.ChildElements.OfType<DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture>());
                        List<string> embedIds = new List<string>();
                        foreach (DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture picture in pictures)
                        {
                            // Id will either be empty or contain the image marker
                            string idName = picture.GetFirstChild<DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureProperties>().GetFirstChild<DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties>().Name;
                            // The picture's Name is compared with the marker exactly, including
                            // case.
                            if (idName == imageMarker)
                            {
                                // The r:embed attribute is matched by prefix and local name to
                                // read the relationship id of the image part this picture shows.
                                foreach (DocumentFormat.OpenXml.OpenXmlAttribute attribute in picture.GetFirstChild<DocumentFormat.OpenXml.Drawing.Spreadsheet.BlipFill>().GetFirstChild<DocumentFormat.OpenXml.Drawing.Blip>().GetAttributes())
                                {
                                    if (attribute.Prefix + ":" + attribute.LocalName == "r:embed")
                                    {
                                        embedIds.Add(attribute.Value);
                                    }
                                }
                            }
                        }

                        // The ids are collected first and the parts are changed afterwards, so the
                        // drawing is not altered while its pictures are being enumerated.
                        foreach (string embedId in embedIds)
                        {
                            OpenXmlPart existingPart = drawingPart.GetPartById(embedId);
                            // The old part is deleted before the new one is added under the same
                            // id. This keeps every Blip pointing at that id valid without editing
                            // the picture XML.
                            drawingPart.DeletePart(existingPart);

                            // The replacement part gets the type detected in the file content.
                            ImagePartType imageType;
                            using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(imagePath))
                            {
                                imageType = GetImageType(image.RawFormat);
                            }
                            ImagePart imagePart = drawingPart.AddImagePart(imageType, embedId);
                            using (FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                            {
                                imagePart.FeedData(stream);
                            }
                        }
                        spreadSheet.Save();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets all defined name values from an Excel spreadsheet
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static List<DefinedNameVal> GetDefinedNameValues(SpreadsheetDocument document)
        {
            List<DefinedNameVal> definedNames = new List<DefinedNameVal>();
            if (document.WorkbookPart.Workbook.ChildElements.Any(c => c is DefinedNames))
            {
                foreach (DefinedName name in document.WorkbookPart.Workbook.GetFirstChild<DefinedNames>())
                {
                    string key = name.Name;
                    string value = name.InnerText;

                    // Only names of the form Sheet!$Col$Row are kept. Names without a sheet or
                    // without absolute '$' references are silently skipped, so they can never be
                    // matched as markers.
                    if (value.Contains("!"))
                    {
                        string sheetName = value.Split('!')[0];
                        // Sheet names containing spaces are quoted as 'Sheet 1' in the formula, so
                        // the quotes must be removed to match Sheet.Name.
                        sheetName = sheetName.Trim('\'');

                        string cellColumns = value.Split('!')[1];
                        if (cellColumns.Contains("$"))
                        {
                            // An absolute reference such as "$B$3:$D$7" splits into ["", "B",
                            // "3:", "D", "7"]. Index 0 is always the empty text before the first
                            // '$'. A single cell like "$B$3" gives only three entries, so the end
                            // values stay null.
                            string[] polishedValues = cellColumns.Split('$');

                            string startCol = polishedValues[1];

                            // cellColumns without an end value at this point are ending with
                            // a :
                            string startRow = polishedValues[2].TrimEnd(':');

                            string endCol = null;
                            string endRow = null;

                            if (polishedValues.Length > 3)
                            {
                                endCol = polishedValues[3];
                                endRow = polishedValues[4];
                            }

                            definedNames.Add(new DefinedNameVal
                            {
                                Key = key,
                                SheetName = sheetName,
                                StartColumn = startCol,
                                StartRow = startRow,
                                EndColumn = endCol,
                                EndRow = endRow
                            });
                        }
                    }
                }
            }
            return definedNames;
        }

        /// <summary>
        /// Resizes and sets the anchor location of an image
        /// </summary>
        /// <param name="worksheetPart"></param>
        /// <param name="imagePath"></param>
        /// <param name="colNumber"></param>
        /// <param name="rowNumber"></param>
        public static void AddImage(WorksheetPart worksheetPart, string imagePath, int colNumber, int rowNumber)
        {
            using (FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
            {
                MemoryStream mstream = new MemoryStream();

                // Create the image
                stream.Position = 0;
                stream.CopyTo(mstream);
                stream.Position = 0;

                // Create the drawings part
                DrawingsPart drawingsPart = worksheetPart.DrawingsPart;
                if (drawingsPart == null)
                {
                    drawingsPart = worksheetPart.AddNewPart<DrawingsPart>();
                }

                // The worksheet needs exactly one Drawing element carrying the relationship id of
                // its drawings part. It is added only once, in its schema place, so a second image
                // on the same sheet reuses it.
                if (!worksheetPart.Worksheet.ChildElements.OfType<Drawing>().Any())
                {
                    worksheetPart.Worksheet.AddChild(new Drawing { Id = worksheetPart.GetIdOfPart(drawingsPart) });
                }

                // Create the worksheet drawing
                if (drawingsPart.WorksheetDrawing == null)
                {
                    drawingsPart.WorksheetDrawing = new DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing();
                }
                DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing worksheetDrawing = drawingsPart.WorksheetDrawing;

                // Get the dimensions of the image
                System.Drawing.Bitmap image = new System.Drawing.Bitmap(mstream);
                // The image part type comes from the format detected in the file content, not from
                // the file extension.
                ImagePart imagePart = drawingsPart.AddImagePart(GetImageType(image.RawFormat));
                imagePart.FeedData(stream);
                DocumentFormat.OpenXml.Drawing.Extents extents = new DocumentFormat.OpenXml.Drawing.Extents();
                // EMU conversion: 914400 EMUs make one inch, so each pixel is 914400 / dpi EMUs.
                // At 96 dpi that is 9525, and a 200-pixel-wide image becomes 1,905,000 EMUs. The
                // cast truncates the per-pixel factor before it is multiplied.
                long width = image.Width * (long)(914400 / image.HorizontalResolution);
                long height = image.Height * (long)(914400 / image.VerticalResolution);
                // The bitmap is disposed only after the width, height and raw format have been
                // read from it.
                image.Dispose();

                int colOffset = 0;
                int rowOffset = 0;

                // The new drawing id is one more than the largest existing id on this drawing, or
                // 1 when the drawing has none, so ids stay unique within the sheet.
                uint imageID = worksheetDrawing.Descendants<DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties>().Count() > 0 ? worksheetDrawing.Descendants<DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties>().Max(p => p.Id) + 1 : 1;

                // Append the image to the drawing sheet
                DocumentFormat.OpenXml.Drawing.Spreadsheet.OneCellAnchor oneCellAnchor = new DocumentFormat.OpenXml.Drawing.Spreadsheet.OneCellAnchor(
                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker
                    {
                        ColumnId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId((colNumber - 1).ToString()),
                        RowId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId((rowNumber - 1).ToString()),
                        ColumnOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset(colOffset.ToString()),
                        RowOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset(rowOffset.ToString())
                    },
                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.Extent
                    {
                        Cx = width,
                        Cy = height
                    },
                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture(
                        new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureProperties(
                            new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties
                            {
                                Id = imageID,
                                Name = "Picture " + imageID,
                                Description = ""
                            },
                            new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureDrawingProperties(
                                new DocumentFormat.OpenXml.Drawing.PictureLocks() { NoChangeAspect = true })),
                        new DocumentFormat.OpenXml.Drawing.Spreadsheet.BlipFill(
                            new DocumentFormat.OpenXml.Drawing.Blip
                            {
                                Embed = drawingsPart.GetIdOfPart(imagePart),
                                CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                            },
                            new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                        new DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties(
                            new DocumentFormat.OpenXml.Drawing.Transform2D(
                                new DocumentFormat.OpenXml.Drawing.Offset() { X = 0, Y = 0 },
                                new DocumentFormat.OpenXml.Drawing.Extents { Cx = width, Cy = height }),
                            new DocumentFormat.OpenXml.Drawing.PresetGeometry { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle })),
                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData());
                worksheetDrawing.Append(oneCellAnchor);
            }
        }

        /// <summary>
        /// Retrieves a specific worksheet from a workbook
        /// </summary>
        /// <param name="workbookPart"></param>
        /// <param name="definedName"></param>
        /// <returns></returns>
        private static WorksheetPart GetWorkSheetPart(WorkbookPart workbookPart, DefinedNameVal definedName)
        {
            // Sheet names are compared with case. First() throws when no sheet has this name.
            string relationshipId = workbookPart.Workbook.Descendants<Sheet>().Where(s => definedName.SheetName.Equals(s.Name)).First().Id;

            return (WorksheetPart)workbookPart.GetPartById(relationshipId);
        }

        /// <summary>
        /// Get a cell from a worksheet
        /// </summary>
        /// <param name="worksheetPart"></param>
        /// <param name="startCol"></param>
        /// <param name="startRow"></param>
        /// <returns></returns>
        private static Cell GetCell(WorksheetPart worksheetPart, string startCol, string startRow)
        {
            string reference = startCol + startRow;
            // Only cells already present in the sheet XML can be found. When no element has this
            // reference, the result is null.
            IEnumerable<Cell> cells = worksheetPart.Worksheet.Descendants<Cell>().Where(c => reference.Equals(c.CellReference));
            if (cells == null)
            {
                return null;
            }
            return cells.FirstOrDefault();
        }
        
        /// <summary>
        /// Creates an empty cell in a worksheet, and its row if needed, keeping rows and cells in order
        /// </summary>
        /// <param name="worksheetPart"></param>
        /// <param name="startCol"></param>
        /// <param name="startRow"></param>
        /// <returns></returns>
        private static Cell InsertCell(WorksheetPart worksheetPart, string startCol, string startRow)
        {
            SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            uint rowIndex = uint.Parse(startRow);
            // The new row or cell goes before the first one that follows it; InsertBefore appends
            // when there is none.
            Row row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex.Value >= rowIndex);
            if (row == null || row.RowIndex.Value != rowIndex)
            {
                row = sheetData.InsertBefore(new Row { RowIndex = rowIndex }, row);
            }

            int? colIndex = GetColumnIndex(startCol);
            Cell nextCell = row.Elements<Cell>().FirstOrDefault(c => GetColumnIndex(new string(c.CellReference.Value.TakeWhile(char.IsLetter).ToArray())) > colIndex);
            return row.InsertBefore(new Cell { CellReference = startCol + startRow }, nextCell);
        }

        /// <summary>
        /// Convert an excel defined name column to an index
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        private static int? GetColumnIndex(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                return null;
            }

            columnName = columnName.ToUpper();

            // The sum starts at -1 and 1 is added back at the end, so the net result is the plain
            // 1-based column number.
            int sum = -1;
            int multi = 1;

            foreach (char c in columnName.ToCharArray().Reverse())
            {
                // Letters are read right to left in base 26 with A = 1, and the result is 1-based.
                // "A" gives -1 + 1 = 0, returned as 1. "AB" gives -1 + 2 + 26 = 27, returned as
                // 28. The input must contain only the letters A to Z, or the sum is meaningless.
                sum += multi * (c - 64);
                multi *= 26;
            }

            return sum + 1;
        }

        /// <summary>
        /// Inserts a shared string in the Excel spreadsheet.
        /// Shared strings allow Excel to reuse text values that have previously been used in the document
        /// </summary>
        /// <param name="text"></param>
        /// <param name="shareStringPart"></param>
        /// <returns></returns>
        internal static int InsertSharedStringItem(string text, SharedStringTablePart shareStringPart)
        {
            // If the part does not contain a SharedStringTable, create one.
            if (shareStringPart.SharedStringTable == null)
            {
                shareStringPart.SharedStringTable = new SharedStringTable();
            }

            // The position of an item in the table is its shared string index, so i counts items
            // in document order.
            int i = 0;

            // Iterate through all the items in the SharedStringTable. If the text already exists, return its index.
            foreach (SharedStringItem item in shareStringPart.SharedStringTable.Elements<SharedStringItem>())
            {
                if (item.InnerText == text)
                {
                    return i;
                }

                i++;
            }

            // The text does not exist in the part. Create the SharedStringItem and return its index.
            shareStringPart.SharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
            // The table is saved here so the new item is written even when the caller does not
            // save the document.
            shareStringPart.SharedStringTable.Save();

            // After the loop, i equals the number of existing items, which is the index of the
            // item just appended.
            return i;
        }

        /// <summary>
        /// Get the image type from System.Drawing.Imaging
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        internal static ImagePartType GetImageType(System.Drawing.Imaging.ImageFormat format)
        {
            if (System.Drawing.Imaging.ImageFormat.Bmp.Equals(format))
            {
                return ImagePartType.Bmp;
            }
            if (System.Drawing.Imaging.ImageFormat.Gif.Equals(format))
            {
                return ImagePartType.Gif;
            }
            if (System.Drawing.Imaging.ImageFormat.Png.Equals(format))
            {
                return ImagePartType.Png;
            }
            if (System.Drawing.Imaging.ImageFormat.Tiff.Equals(format))
            {
                return ImagePartType.Tiff;
            }
            if (System.Drawing.Imaging.ImageFormat.Icon.Equals(format))
            {
                return ImagePartType.Icon;
            }
            if (System.Drawing.Imaging.ImageFormat.Jpeg.Equals(format))
            {
                return ImagePartType.Jpeg;
            }
            if (System.Drawing.Imaging.ImageFormat.Emf.Equals(format))
            {
                return ImagePartType.Emf;
            }
            if (System.Drawing.Imaging.ImageFormat.Wmf.Equals(format))
            {
                return ImagePartType.Wmf;
            }

            // Any format not listed above is rejected, so only these eight image types can be
            // inserted.
            throw new Exception("Image type could not be determined.");
        }
    }
}
