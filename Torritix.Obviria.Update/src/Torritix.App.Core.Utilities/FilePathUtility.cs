using System;
using System.IO;

namespace Torritix.App.Core.Utilities
{
    /// <summary>
    /// Checks file and folder paths given by the user before they are used. The checks look at
    /// the form of a path (not empty, well formed, the expected extension, not a folder where a
    /// file is expected and the reverse); whether a file exists is left to its user.
    /// </summary>
    public static class FilePathUtility
    {
        public enum PathValidationResult
        {
            IsValidPath,
            EmptyPath,
            InvalidPath,
            InvalidFileExtension,
            PathIsDirectory,
            PathIsFile,
            UnsupportedUriScheme
        }

        /// <summary>
        /// Checks a file path.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="errorDetails">Why the path is not valid; null when it is.</param>
        /// <param name="exceptionIfInvalid">Whether an exception raised while checking is handed to exceptionReporter.</param>
        /// <param name="fileExtension">The extension the file must have, such as ".log"; null for any.</param>
        /// <param name="exceptionReporter">Receives the exception raised while checking.</param>
        public static PathValidationResult ValidateFilePath(string path, out string errorDetails, bool exceptionIfInvalid = false, string fileExtension = null, Action<Exception> exceptionReporter = null)
        {
            string fullPath;
            PathValidationResult result = ValidatePath(path, out fullPath, out errorDetails, exceptionIfInvalid, exceptionReporter);
            if (result != PathValidationResult.IsValidPath)
            {
                return result;
            }

            if (fileExtension != null && !string.Equals(Path.GetExtension(fullPath), fileExtension, StringComparison.OrdinalIgnoreCase))
            {
                errorDetails = string.Format("The file '{0}' does not have the extension '{1}'.", path, fileExtension);
                return PathValidationResult.InvalidFileExtension;
            }

            if (Directory.Exists(fullPath))
            {
                errorDetails = string.Format("The path '{0}' is a folder.", path);
                return PathValidationResult.PathIsDirectory;
            }

            return PathValidationResult.IsValidPath;
        }

        /// <summary>
        /// Checks a folder path; the folder need not exist yet.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="errorDetails">Why the path is not valid; null when it is.</param>
        /// <param name="exceptionIfInvalid">Whether an exception raised while checking is handed to exceptionReporter.</param>
        /// <param name="exceptionReporter">Receives the exception raised while checking.</param>
        public static PathValidationResult ValidateDirectoryPath(string path, out string errorDetails, bool exceptionIfInvalid = false, Action<Exception> exceptionReporter = null)
        {
            string fullPath;
            PathValidationResult result = ValidatePath(path, out fullPath, out errorDetails, exceptionIfInvalid, exceptionReporter);
            if (result != PathValidationResult.IsValidPath)
            {
                return result;
            }

            if (File.Exists(fullPath))
            {
                errorDetails = string.Format("The path '{0}' is a file.", path);
                return PathValidationResult.PathIsFile;
            }

            return PathValidationResult.IsValidPath;
        }

        /// <summary>
        /// The message shown to the user when the value of a command-line option fails a check.
        /// </summary>
        public static string GetDetailedErrorMessageForOption(PathValidationResult result, string option)
        {
            switch (result)
            {
                case PathValidationResult.EmptyPath:
                    return string.Format("The value provided for option '{0}' may not be empty.", option);
                case PathValidationResult.InvalidFileExtension:
                    return string.Format("The file provided for option '{0}' does not have the expected file extension.", option);
                case PathValidationResult.PathIsDirectory:
                    return string.Format("The path provided for option '{0}' is a folder; a file was expected.", option);
                case PathValidationResult.PathIsFile:
                    return string.Format("The path provided for option '{0}' is a file; a folder was expected.", option);
                case PathValidationResult.UnsupportedUriScheme:
                    return string.Format("The location provided for option '{0}' must be a path or an http or https address.", option);
                default:
                    return string.Format("The path provided for option '{0}' is not valid.", option);
            }
        }

        private static PathValidationResult ValidatePath(string path, out string fullPath, out string errorDetails, bool exceptionIfInvalid, Action<Exception> exceptionReporter)
        {
            fullPath = null;
            errorDetails = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                errorDetails = "The path is empty.";
                return PathValidationResult.EmptyPath;
            }

            try
            {
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.GetFileName(path).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    errorDetails = string.Format("The path '{0}' contains characters that are not allowed.", path);
                    return PathValidationResult.InvalidPath;
                }

                fullPath = Path.GetFullPath(path);
                return PathValidationResult.IsValidPath;
            }
            catch (Exception ex)
            {
                errorDetails = ex.Message;
                if (exceptionIfInvalid && exceptionReporter != null)
                {
                    exceptionReporter(ex);
                }

                return PathValidationResult.InvalidPath;
            }
        }
    }
}
