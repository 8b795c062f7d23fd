using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.App.Core.Utilities;

namespace Torritix.RALTARIO.CLI
{
    /// <summary>
    /// Checks the values of the catalog location and update filter options.
    /// </summary>
    public class UpdateConfigureSettings
    {
        /// <summary>
        /// The values, comma-separated, that -updateType accepts.
        /// </summary>
        public static readonly string[] UpdateTypeValues = { "bios", "firmware", "driver", "application", "utility", "others" };

        /// <summary>
        /// The values, comma-separated, that -updateSeverity accepts.
        /// </summary>
        public static readonly string[] UpdateSeverityValues = { "critical", "recommended", "optional" };

        /// <summary>
        /// The values, comma-separated, that -updateDeviceCategory accepts.
        /// </summary>
        public static readonly string[] UpdateDeviceCategoryValues = { "audio", "chipset", "input", "network", "storage", "video", "others" };

        /// <summary>
        /// Checks each catalog location: an http or https address, or a file path.
        /// </summary>
        /// <param name="paths">The locations.</param>
        /// <param name="errorPaths">The locations that are not valid.</param>
        /// <returns>IsValidPath, or the result of the first location that is not valid.</returns>
        public FilePathUtility.PathValidationResult VerifySourceLocationPaths(string[] paths, out string[] errorPaths)
        {
            FilePathUtility.PathValidationResult firstError = FilePathUtility.PathValidationResult.IsValidPath;
            List<string> errors = new List<string>();

            foreach (string path in paths)
            {
                FilePathUtility.PathValidationResult result = VerifySourceLocationPath(path);
                if (result != FilePathUtility.PathValidationResult.IsValidPath)
                {
                    if (errors.Count == 0)
                    {
                        firstError = result;
                    }

                    errors.Add(path);
                }
            }

            errorPaths = errors.ToArray();
            return firstError;
        }

        /// <summary>
        /// Checks a filter option's value: a comma-separated list of the values the option
        /// accepts, in any case.
        /// </summary>
        /// <param name="option">The option name without dash, such as Arguments.OPTION_UPDATE_TYPE.</param>
        /// <param name="value">The value given.</param>
        public bool VerifyUpdateFilterOptions(string option, string value)
        {
            string[] accepted;
            switch (option)
            {
                case Arguments.OPTION_UPDATE_TYPE:
                    accepted = UpdateTypeValues;
                    break;
                case Arguments.OPTION_UPDATE_SEVERITY:
                    accepted = UpdateSeverityValues;
                    break;
                case Arguments.OPTION_UPDATE_DEVICE_CATEGORY:
                    accepted = UpdateDeviceCategoryValues;
                    break;
                default:
                    return false;
            }

            return !string.IsNullOrEmpty(value) &&
                   value.Split(',').All(item => accepted.Contains(item.Trim(), StringComparer.OrdinalIgnoreCase));
        }

        private static FilePathUtility.PathValidationResult VerifySourceLocationPath(string path)
        {
            string suppressedErrorDetails;
            Uri uri;
            if (!string.IsNullOrWhiteSpace(path) && Uri.TryCreate(path, UriKind.Absolute, out uri))
            {
                if (!uri.IsFile)
                {
                    return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                        ? FilePathUtility.PathValidationResult.IsValidPath
                        : FilePathUtility.PathValidationResult.UnsupportedUriScheme;
                }

                path = uri.LocalPath;
            }

            return FilePathUtility.ValidateFilePath(path, out suppressedErrorDetails);
        }
    }
}
