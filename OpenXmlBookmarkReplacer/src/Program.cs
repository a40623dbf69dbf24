/*
 * Command-line tool that takes a mode word as its first argument and then either reports which
 * bookmarks of a Word or Excel file match given data, or fills a template and writes the result to
 * disk. Main strips off the mode and hands the remaining arguments to CheckValues or
 * ReplaceValues. Both check their arguments by position, read a JSON map passed as an argument,
 * and delegate to WordGenerator or ExcelGenerator. Each failure ends the process through Exit with
 * a numeric ExitCode.
 */
using BookmarkReplacerUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenXmlBookmarkReplacer
{
    class Program
    {
        /// <summary>
        /// Parsed with the case-sensitive Enum.TryParse overload, so "checkvalues" is rejected.
        /// </summary>
        private enum ExecutionMode
        {
            CheckValues,
            ReplaceValues
        }

        /// <summary>
        /// Values follow declaration order starting at zero, so Success is 0 and InvalidJson is 4;
        /// reordering members changes the codes the host receives.
        /// </summary>
        private enum ExitCode
        {
            /// <summary>
            /// extension ran successfully
            /// </summary>
            Success,

            /// <summary>
            /// executed but missing a parameter
            /// </summary>
            MissingParameter,

            /// <summary>
            /// input file not found
            /// </summary>
            FileNotFound,

            /// <summary>
            /// result directory not found
            /// </summary>
            ResultDirectoryNotFound,

            /// <summary>
            /// invalid json passed from the host
            /// </summary>
            InvalidJson,

            /// <summary>
            /// document generation failed
            /// </summary>
            ResultFileNotReplaced,

            /// <summary>
            /// executed but missing a the mode parameter (first parameter)
            /// </summary>
            MissingModeParameter,

            ImageFileNotFound,

            NoImageMarker,
        }

        static void Main(string[] args)
        {
            // At least the mode and one more argument are required; Exit never returns, so no else
            // branch is needed here or after later checks.
            if (args == null || args.Length <= 1)
                Exit(ExitCode.MissingParameter);

            ExecutionMode mode;
            // TryParse also accepts numeric text, so "1" selects ReplaceValues.
            if (!Enum.TryParse<ExecutionMode>(args[0], out mode))
                Exit(ExitCode.MissingModeParameter);

            // Drops the mode, so ["ReplaceValues","word",t,d,n,j] becomes a five-element array
            // indexed from the kind argument.
            var copiedArgs = new string[args.Length - 1];
            Array.ConstrainedCopy(args, 1, copiedArgs, 0, args.Length - 1);

            switch (mode)
            {
                case ExecutionMode.CheckValues:
                    CheckValues(copiedArgs);
                    break;
                case ExecutionMode.ReplaceValues:
                    ReplaceValues(copiedArgs);
                    break;

                // Reached when numeric text outside the defined values parses, such as "5".
                default:
                    Exit(ExitCode.MissingModeParameter);
                    break;
            }

            Exit(ExitCode.Success);
        }

        private static void CheckValues(string[] args)
        {
            // Expects exactly the kind, the file path and a JSON object of string arrays.
            if (args.Length != 3)
                Exit(ExitCode.MissingParameter);

            var isWord = false;
            // Any kind other than "word", compared case-insensitively, selects the Excel
            // generator.
            if (args[0].ToLower() == "word")
                isWord = true;

            var file = args[1];
            if (!File.Exists(file))
                Exit(ExitCode.FileNotFound);

            Dictionary<string, string[]> inputData = null;
            try
            {
                inputData = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(args[2]);
            }
            catch
            {
                Exit(ExitCode.InvalidJson);
            }

            string[] usedBookmarks;
            if (isWord)
            {
                var generator = new WordGenerator();
                usedBookmarks = generator.GetUsedBookmarks(inputData, file);
            }
            else
            {
                var generator = new ExcelGenerator();
                usedBookmarks = generator.GetUsedBookmarks(inputData, file);
            }

            // Writes the result to standard output as a JSON array for the calling host.
            Console.WriteLine(JsonConvert.SerializeObject(usedBookmarks));
        }

        private static void ReplaceValues(string[] args)
        {
            // Five arguments mean no image; seven add an image path and an image marker, and six
            // are rejected.
            if (args.Length != 5 && args.Length != 7)
                Exit(ExitCode.MissingParameter);

            var isWord = false;
            if (args[0].ToLower() == "word")
                isWord = true;

            var templateFile = args[1];
            if (!File.Exists(templateFile))
                Exit(ExitCode.FileNotFound);

            var resultDirectory = args[2];
            if (!Directory.Exists(resultDirectory))
                Exit(ExitCode.ResultDirectoryNotFound);

            var resultFilename = args[3];

            Dictionary<string, string> inputData = null;
            try
            {
                inputData = JsonConvert.DeserializeObject<Dictionary<string, string>>(args[4]);
            }
            catch
            {
                Exit(ExitCode.InvalidJson);
            }

            string imageFile = null;
            // The image path and marker are supplied together only in the seven-argument form;
            // otherwise both reach the generator as null.
            if(args.Length == 7)
            {
                imageFile = args[5];
                if (!File.Exists(imageFile))
                    Exit(ExitCode.ImageFileNotFound);
            }

            string imageMarker = null;

            if (args.Length == 7)
            {
                imageMarker = args[6];
                if (string.IsNullOrWhiteSpace(imageMarker))
                    Exit(ExitCode.NoImageMarker);
            }

            byte[] documentData = null;
            if (isWord)
            {
                var generator = new WordGenerator();
                documentData = generator.GenerateDocument(inputData, templateFile, imageFile, imageMarker);
            }
            else
            {
                var generator = new ExcelGenerator();
                documentData = generator.GenerateDocument(inputData, templateFile, imageFile, imageMarker);
            }

            try
            {
                // WriteAllBytes replaces any existing file with the same name in the result
                // directory.
                File.WriteAllBytes(Path.Combine(resultDirectory, resultFilename), documentData);
            }
            catch (Exception x)
            {
                // Sends the byte count and the exception message to standard error before exiting.
                Exit(ExitCode.ResultFileNotReplaced, "length: " + documentData.Length, "msg: " + x.Message);
            }

        }

        /// <summary>
        /// Writes each message to standard error on its own line, then ends the process with the
        /// enum's integer value.
        /// </summary>
        static void Exit(ExitCode exitCode, params string[] messages)
        {
            for (int i = 0; i < messages.Length; i++)
            {
                Console.Error.WriteLine(messages[i]);
            }

            Environment.Exit((int)exitCode);
        }
    }
}
