using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Linq;

namespace BookmarkReplacerUtility
{
    /// <summary>
    /// Class used to generate bookmark file data
    /// </summary>
    public abstract class BaseGenerator
    {
        /// <summary>
        /// Check a Word Document for required Text Bookmarks
        /// </summary>
        /// <param name="values">Dictionary of values to check for (bookmark name, list of texts for the bookmark)</param>
        /// <param name="filePath">Word document filesystem path</param>
        protected abstract HashSet<string> CheckFileForRoles(Dictionary<string, string[]> values, string filePath);

        /// <summary>
        /// Insert Text bookmarks into a Word Document
        /// </summary>
        /// <param name="values">Texts to insert in the document</param>
        /// <param name="filePath">Word document filesystem path</param>
        protected abstract void InsertTextBookmarks(IDictionary<string, string> values, string filePath);

        /// <summary>
        /// Replace the text at the marker location of an image with another image file
        /// </summary>
        /// <param name="filePath">Word Document filesystem path</param>
        /// <param name="imagePath">Image filesystem path</param>
        /// <param name="imageMarker">The marker of the image to replace</param>
        protected abstract void InsertImageBookmarks(string filePath, string imagePath, string imageMarker);

        /// <summary>
        /// Wraps the check of required Bookmarks
        /// </summary>
        /// <param name="values">Texts for the document</param>
        /// <param name="filePath">Filesystem path to the Word Document</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        public string[] GetUsedBookmarks(Dictionary<string, string[]> values, string filePath)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            if (!File.Exists(filePath)) throw new FileNotFoundException(filePath);

            // Subclasses open and may modify the file they are given, so they work on a throwaway
            // copy and the template on disk stays unchanged between calls.
            var tempCopy = CreateTemporaryCopy(filePath);

            try
            {
                return CheckFileForRoles(values, tempCopy).ToArray();
            }
            finally
            {
                // The copy is deleted also when CheckFileForRoles throws.
                DeleteTemporaryCopy(tempCopy);
            }
        }

        /// <summary>
        /// Wraps the replacement of Bookmarks
        /// </summary>
        /// <param name="values">Texts for the document</param>
        /// <param name="filePath">Filesystem path to the Word Document</param>
        /// <param name="imagePath">Filesystem path to an image</param>
        /// <param name="imageMarker">Marker where the image is to be placed in the document</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        public byte[] GenerateDocument(Dictionary<string, string> values, string filePath, string imagePath = null, string imageMarker = null)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            if (!File.Exists(filePath)) throw new FileNotFoundException(filePath);
            // An image path is checked only when one is given; null or whitespace means no picture
            // is wanted and is not an error.
            if (!string.IsNullOrWhiteSpace(imagePath) && !File.Exists(imagePath)) throw new FileNotFoundException(imagePath);

            var tempCopy = CreateTemporaryCopy(filePath);

            try
            {
                // Text is inserted before the image so that both edits land in the same copy that
                // is read back below.
                InsertTextBookmarks(values, tempCopy);
            
                // Both the path and the marker are needed to place a picture, so if either is blank
                // the image step is skipped silently.
                if (!string.IsNullOrWhiteSpace(imagePath) && !string.IsNullOrWhiteSpace(imageMarker))
                    InsertImageBookmarks(tempCopy, imagePath, imageMarker);

                // The bytes are read before the copy is deleted, so the caller gets the finished
                // document without keeping any file on disk.
                return File.ReadAllBytes(tempCopy);
            }
            finally
            {
                // The copy is deleted also when a step throws.
                DeleteTemporaryCopy(tempCopy);
            }
        }
        
        /// <summary>
        /// Creates a copy of a file
        /// </summary>
        /// <param name="filePath">Filesystem path to the source file</param>
        /// <returns>String path to the temporary file</returns>
        private static string CreateTemporaryCopy(string filePath)
        {
            var fileExtension = Path.GetExtension(filePath);

            // A new GUID per call keeps concurrent calls from sharing a copy, and keeping the
            // source extension preserves the file type for code that checks it.
            var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{fileExtension}");
            
            // File.Copy throws if the target already exists, which a fresh GUID name avoids.
            File.Copy(filePath, tempFile);

            if(!File.Exists(tempFile)) throw new FileNotFoundException($"Unable to create temporary file at \"{tempFile}\"");

            return tempFile;
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="copyPath">Filesystem path to the file to delete</param>
        private static void DeleteTemporaryCopy(string copyPath)
        {
            // The existence check lets cleanup succeed if the subclass has already removed or
            // moved the copy.
            if (File.Exists(copyPath))
                File.Delete(copyPath);
        }
    }
}
