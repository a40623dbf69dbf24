/*
 * Fills bookmarked places in Word documents and reports which roles a document uses.
 * CheckFileForRoles and InsertTextBookmarks read the file through the Open XML SDK and visit parts
 * in the same order: each header part, then the main body, then each footer part. Text goes only
 * into bookmarks that are followed by a field, and it replaces that field's displayed result
 * between its separate and end markers. Images go in through a Word instance started for the call,
 * keyed on content control tags rather than bookmarks.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BookmarkReplacerUtility
{
    public class WordGenerator : BaseGenerator
    {
        /// <summary>
        /// Returns the keys of values whose name list holds at least one bookmark name found in a
        /// header, the body or a footer. A role is added once however many of its names match. The
        /// file is opened read-only. Example: values {"A": ["x","y"], "B": ["z"]} with bookmarks x
        /// and q gives {"A"}.
        /// </summary>
        protected override HashSet<string> CheckFileForRoles(Dictionary<string, string[]> values, string filePath)
        {
            var foundRoles = new HashSet<string>();

            using (var doc = WordprocessingDocument.Open(filePath, false))
            {
                #region header
                if (doc.MainDocumentPart.HeaderParts != null)
                {
                    foreach (var h in doc.MainDocumentPart.HeaderParts)
                    {
                        CheckBookmarksPart(h);
                    }
                }
                #endregion

                #region body
                CheckBookmarksPart(doc.MainDocumentPart);

                #endregion

                #region footer
                if (doc.MainDocumentPart.FooterParts != null)
                {
                    foreach (var f in doc.MainDocumentPart.FooterParts)
                    {
                        CheckBookmarksPart(f);
                    }
                }
                #endregion
            }


            // A local function, so it can read values and add straight into foundRoles. A part of
            // any type other than the three handled ones yields no bookmarks and is ignored.
            void CheckBookmarksPart(object section)
            {
                IEnumerable<BookmarkStart> bookmarks = null;

                switch (section)
                {
                    case MainDocumentPart mainpart:
                        bookmarks = mainpart.Document.Body.Descendants<BookmarkStart>();
                        break;
                    case HeaderPart headerPart:
                        bookmarks = headerPart.RootElement.Descendants<BookmarkStart>();
                        break;
                    case FooterPart footerPart:
                        bookmarks = footerPart.RootElement.Descendants<BookmarkStart>();
                        break;
                }

                if (bookmarks == null)
                {
                    return;
                }

                foreach (var bookmarkStart in bookmarks)
                {
                    foreach (var item in values)
                    {
                        // The array's Contains is an exact, case-sensitive match on the bookmark
                        // name.
                        if (((ICollection<string>)item.Value).Contains(bookmarkStart.Name))
                        {
                            foundRoles.Add(item.Key);
                        }
                    }
                }
            }

            return foundRoles;
        }

        /// <summary>
        /// Works through Word itself, not the Open XML SDK. Each content control whose tag equals
        /// imageMarker gets the picture at imagePath inserted at its range. Because linkToFile is
        /// false and saveWithDocument is true, the picture is stored in the file rather than
        /// linked. The document is saved and closed before Word quits.
        /// </summary>
        protected override void InsertImageBookmarks(string filePath, string imagePath, string imageMarker)
        {
            var wordApplication = new Microsoft.Office.Interop.Word.Application();
            try
            {
                var wordDocuments = wordApplication.Documents;
                var wordDocument = wordDocuments.Open(filePath);

                foreach (Microsoft.Office.Interop.Word.ContentControl item in wordDocument.ContentControls)
                {
                    if (item.Tag == imageMarker)
                    {
                        // AddPicture takes its optional arguments as object by ref, so the values
                        // are put into object locals first.
                        object range = item.Range;
                        object linkToFile = false;
                        object saveWithDocument = true;
                        wordDocument.InlineShapes.AddPicture(imagePath, ref linkToFile, ref saveWithDocument, ref range);
                    }
                }
                wordDocument.Save();
                wordDocument.Close();
            }
            finally
            {
                // Quit also when opening or inserting throws, so no hidden instance keeps the file.
                wordApplication.Quit();
            }
        }

        /// <summary>
        /// Opens the file for editing; the changes are written back when the using block disposes
        /// the document.
        /// </summary>
        protected override void InsertTextBookmarks(IDictionary<string, string> values, string filePath)
        {
            using (var doc = WordprocessingDocument.Open(filePath, true))
            {


                #region header
                if (doc.MainDocumentPart.HeaderParts != null)
                {
                    foreach (var h in doc.MainDocumentPart.HeaderParts)
                    {
                        ProcessBookmarksPart(values, h);
                    }
                }
                #endregion

                #region body
                ProcessBookmarksPart(values, doc.MainDocumentPart);

                #endregion

                #region footer
                if (doc.MainDocumentPart.FooterParts != null)
                {
                    foreach (var f in doc.MainDocumentPart.FooterParts)
                    {
                        ProcessBookmarksPart(values, f);
                    }
                }
                #endregion
            }
        }


        /// <summary>
        /// Writes values[name] into the field result that follows each bookmark whose name is a key
        /// in values. A bookmark is left as it is when its name is not a key, when it has no
        /// matching end marker in the same part, when no field separator follows it, or when the
        /// separator's run is the last element in its parent.
        /// </summary>
        private static void ProcessBookmarksPart(IDictionary<string, string> values, object section)
        {
            IEnumerable<BookmarkStart> bookmarks = null;
            switch (section)
            {
                case MainDocumentPart mainpart:
                    bookmarks = mainpart.Document.Body.Descendants<BookmarkStart>();
                    break;
                case HeaderPart headerPart:
                    bookmarks = headerPart.RootElement.Descendants<BookmarkStart>();
                    break;
                case FooterPart footerPart:
                    bookmarks = footerPart.RootElement.Descendants<BookmarkStart>();
                    break;
            }

            if (bookmarks == null)
            {
                return;
            }
            foreach (BookmarkStart bmStart in bookmarks)
            {
                if (values.ContainsKey(bmStart.Name))
                {
                    // The end marker is matched by Id within the same part, and it only decides
                    // whether this bookmark is processed.
                    BookmarkEnd bmEnd = null;
                    switch (section)
                    {
                        case MainDocumentPart mainpart:
                            bmEnd = mainpart.Document.Body.Descendants<BookmarkEnd>().Where(b => b.Id == bmStart.Id.ToString()).FirstOrDefault();
                            break;
                        case HeaderPart headerPart:
                            bmEnd = headerPart.RootElement.Descendants<BookmarkEnd>().Where(b => b.Id == bmStart.Id.ToString()).FirstOrDefault();
                            break;
                        case FooterPart footerPart:
                            bmEnd = footerPart.RootElement.Descendants<BookmarkEnd>().Where(b => b.Id == bmStart.Id.ToString()).FirstOrDefault();
                            break;
                    }

                    if (bmEnd != null)
                    {
                        // The search starts at the first element after the bookmark start.
                        // Find_fc_seperate decides which shapes of content are accepted.
                        FieldChar fc = Find_fc_seperate(bmStart.ElementsAfter().FirstOrDefault(), bmStart);
                        OpenXmlElement newElement = null;

                        if (fc != null)
                        {
                            var replaceText = values[bmStart.Name];
                            // Split keeps empty entries, so each \n becomes exactly one line
                            // break. Example: "Main St\nFloor 2" gives two Text elements with a
                            // Break between them; "A\n" gives "A", a Break and an empty Text.
                            var replaceTexts = replaceText.Split(new string[] { "\n" },
                                 StringSplitOptions.None);
                            // Only the element right after the separator's run is considered for
                            // holding the result.
                            if (fc.Parent.ElementsAfter().Count() > 0)
                            {
                                var firstSibling = fc.Parent.ElementsAfter().FirstOrDefault();
                                if (firstSibling != null && firstSibling is Run)
                                {
                                    newElement = firstSibling;

                                    // A run with no Text holds no displayed result to replace, so
                                    // this bookmark is skipped and left unchanged.
                                    if (firstSibling.Elements<Text>()?.Count() <= 0)
                                    {

                                        continue;
                                    }
                                    // Only Text and Break children are dropped, so other children
                                    // such as run properties stay and the result keeps its
                                    // formatting.
                                    firstSibling.RemoveAllChildren<Text>();
                                    firstSibling.RemoveAllChildren<Break>();

                                    for (int i = 0; i < replaceTexts.Length; i++)
                                    {
                                        if (i != 0)
                                        {
                                            firstSibling.Append(new Break());
                                        }

                                        // Preserve keeps the leading and trailing spaces of each
                                        // line.
                                        var t = new Text(replaceTexts[i])
                                        {
                                            Space = SpaceProcessingModeValues.Preserve
                                        };
                                        firstSibling.Append(t);

                                    }
                                }
                                else
                                {
                                    // if next sibling is not a Run create a new Run
                                    var run = new Run();
                                    // Formatting is copied from the separator's own run:
                                    // RunProperties is looked for among the siblings that come
                                    // before the separator.
                                    var rp = fc.ElementsBefore().FirstOrDefault(e => e is RunProperties);
                                    if (rp != null)
                                    {
                                        run.RunProperties = rp.Clone() as RunProperties;
                                    }
                                    bool first = true;
                                    foreach (var line in replaceTexts)
                                    {
                                        if (!first)
                                        {
                                            run.Append(new Break());
                                        }
                                        first = false;
                                        var t = new Text(line)
                                        {
                                            Space = SpaceProcessingModeValues.Preserve
                                        };
                                        run.Append(t);
                                    }
                                    // The new run goes directly after the separator's run, in the
                                    // same parent.
                                    fc.Parent.Parent.InsertAfter(run, fc.Parent);
                                    newElement = run;
                                }
                            }
                        }

                        // Removes what sat between the new result and the field's end, meaning the
                        // siblings after newElement that come before the first later run holding
                        // an end field char. Example: siblings [separator run, new run, old run 1,
                        // old run 2, end run] become [separator run, new run, end run].
                        if (newElement != null)
                        {
                            var elementsAfterResult = newElement.ElementsAfter();
                            if (elementsAfterResult != null && elementsAfterResult.Any())
                            {
                                var fieldEndRun = elementsAfterResult
                                    .Where(e => e is Run && e.Descendants().Any(ed => ed is FieldChar && (ed as FieldChar).FieldCharType == FieldCharValues.End))
                                    .FirstOrDefault();

                                if (fieldEndRun != null)
                                {
                                    // Intersect keeps the siblings that are both after newElement
                                    // and before fieldEndRun, which are exactly the ones between
                                    // them.
                                    var list = fieldEndRun.ElementsBefore().Intersect(elementsAfterResult).ToList();

                                    foreach (var item in list)
                                    {
                                        item.RemoveAllChildren();
                                        item.Remove();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the field separator char for a bookmark, given the element right after the
        /// bookmark start. For a Paragraph, it returns the first separator anywhere inside it. For
        /// a Run, it scans every Run sibling after the bookmark start and returns the first
        /// separator in the first run that has one. For a TableCell, it searches the cell's first
        /// Paragraph child. Any other element, or null, gives null.
        /// </summary>
        private static FieldChar Find_fc_seperate(OpenXmlElement element, BookmarkStart bmStart)
        {
            
            if (element != null)
            {
                if (element is Paragraph)
                {
                    var fcs = element.Descendants<FieldChar>();
                    if (fcs == null)
                    {
                        return null;
                    }

                    return fcs.Where(fc => fc.FieldCharType == FieldCharValues.Separate).FirstOrDefault();
                }
                else if (element is Run)
                {
                    // The scan starts again from bmStart rather than from element, so element is
                    // the first run checked and later runs count as well.
                    var runs = bmStart.ElementsAfter()
                     ?.Where(e => e is Run);
                    if (runs != null)
                    {
                        foreach (var run in runs)
                        {
                            var fcsbr = run.Descendants<FieldChar>();
                            if (fcsbr != null && fcsbr.Any(fc => fc.FieldCharType == FieldCharValues.Separate))
                            {
                                return run.Descendants<FieldChar>().Where(fc => fc.FieldCharType == FieldCharValues.Separate).FirstOrDefault();
                            }
                        }
                    }
                }
                else if (element is TableCell)
                {
                    // The recursion stops here because the Paragraph case never recurses. A cell
                    // without a paragraph passes null and so gives null.
                    var element2 = element.ChildElements.Where(e => e is Paragraph)?.FirstOrDefault();
                    return Find_fc_seperate(element2, bmStart);
                }
            }

            return null;
        }
    }
}
