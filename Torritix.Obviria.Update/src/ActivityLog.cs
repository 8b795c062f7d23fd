using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Torritix.Obviria.ServiceShell.Logger;

namespace Torritix.Obviria.Update
{
    // ##########################################################################################################

    /// <summary>
    /// ActivityLog is a class that houses api for working with the activity log.
    /// </summary>
    internal sealed class ActivityLog
    {
        /// <summary>
        /// The logger category is typeof(Update), not ActivityLog, so these messages appear under
        /// that type's name.
        /// </summary>
        private static readonly Torritix.Obviria.Logger.ILog _Logger = Torritix.Obviria.Logger.LogManager.GetLogger(typeof(Update));

        /// <summary>
        /// These fields pass the filter criteria to the callbacks given to ActivityLogStream. They
        /// are overwritten by each call, so one instance shared by concurrent calls can filter with
        /// another caller's values.
        /// </summary>
        private string _ApplicationName;
        private TimeRange _TimeRange;
        private string _UpdateHistoryApplicationName;

        /// <summary>
        /// The ActivityLogGetStream() function returns a readable System.IO.Stream object for the log entries of the desired application.
        /// The function filters the activity log for log entrys with a well-formed 'appname' element that contains data that matches the 'applicationName' parameter. For now, a
        /// well-formed 'appname' element is considered to be one that exists as a child of the root of a log entry and that contains data. The function also filters the activity
        /// log for log entrys with a well-formed 'timestamp' element that contains a time that is within the timeRange passed in for the 'timeRange' parameter. For now, a well
        /// formed 'timestamp' element is considered to be one that exists as a child of the root of a log entry and that contains data that can be converted to a valid DateTime.
        /// Local timestamps are converted to UTC prior to being compared with the time range provided in 'timeRange'.
        /// The 'from' timestamp has to be valid (not later than the 'to' timestamp) or the the function will throw.
        /// </summary>
        /// <param name="activityLogPathName">Inputs the absolute path and name of the activity log.</param>
        /// <param name="applicationName">
        /// Inputs the name of the component or application (as it is found in the activity log) for which XML should be builtand writen to the stream.
        /// Typical application names in the activity log are 'PackageManager' (COTS), 'Obviria' (custom updates), 'Incus' and (Remediation).
        /// </param>
        /// <param name="timeRange">
        ///  Inputs the time range to filter activity log entrys by.
        /// </param>
        /// <param name="language">
        /// Inputs the preferred output language for localizing the output of the XML.
        /// </param>
        /// <param name="logFormat">Inputs weither to include large log entrys in their completeness, or to leave them out.</param>
        /// <param name="packageType">Inputs package (update) type (COTS or Urgent) to filter search (optional)</param>
        /// <returns>Returns a System.IO.Stream object that contains the appropriately built contents.</returns>
        public Stream ActivityLogGetStream(string activityLogPathName, string applicationName, TimeRange timeRange, Language language, LogFormat logFormat = LogFormat.Info, PackageType packageType = PackageType.System)
        {
            // Validates before any state is set, so a bad call leaves the previous filter fields
            // unchanged.
            ValidateActivityLogGetStreamInputs(activityLogPathName, applicationName, timeRange);

            // Set private field to value from parameter 'applicationName'
            // so that it is available for use within the FilterForGetActivityLogApi() function
            _ApplicationName = applicationName;

            // Set private field to value from parameter 'timeRange'
            // so that it is available for use within the FilterForGetActivityLogApi() function
            _TimeRange = timeRange;

            // Create the ActivityLogStream, filtering the log entries with the
            // FilterForGetActivityLogApi call back function provided to the ActivityLogStream.
            return (new ActivityLogStream(activityLogPathName, FilterForGetActivityLogApi, language, logFormat, packageType));
        }

        // #####################################################

        private void ValidateActivityLogGetStreamInputs(string activityLogPathName, string applicationName, TimeRange timeRange)
        {
            // Verify inputs
            if (string.IsNullOrWhiteSpace(activityLogPathName))
            {
                throw (new System.ArgumentException("activityLogPathName"));
            }

            if (string.IsNullOrWhiteSpace(applicationName))
            {
                throw (new System.ArgumentException("applicationName"));
            }

            // From equal to To is accepted but matches nothing, because the filter keeps From <= t
            // < To.
            if (timeRange.From > timeRange.To)
            {
                throw (new System.ArgumentException(string.Format("Time range is invalid: 'From' value ({0}) is greater than 'To' value ({1})", timeRange.From, timeRange.To)));
            }
        }

        // #####################################################

        bool FilterForGetActivityLogApi(System.Xml.Linq.XElement logEntryElement)
        {
            // IsLogEntryValid has already checked that appname and timestamp exist, are non-blank
            // and that the timestamp parses, so the direct Element(...).Value calls below cannot
            // hit a null element.
            if (!IsLogEntryValid(logEntryElement))
            {
                return (false);
            }

            try
            {
                // Check to see if the 'appname' of the log entry matches the 'applicationName' passed into the 'ActivityLogGetStream()' function.
                if (logEntryElement.Element("appname").Value != _ApplicationName)
                {
                    return (false);  // This log entrys's 'appname' does not match the 'applicationName' passed into the 'ActivityLogGetStream()' function.
                }

                // Check to see if the 'timestamp' of the log entry is within the 'timeRange' that was passed into the 'ActivityLogGetStream()' function.
                DateTime entryTimeStamp = DateTime.Parse(logEntryElement.Element("timestamp").Value);

                // We are going to assume that log entry timestamps from the activity log are local time.
                // Convert log entry timestamps to UTC time if they are local time; a timestamp with
                // no zone marker parses as Unspecified, which ToUniversalTime takes as local.
                if (entryTimeStamp.Kind != DateTimeKind.Utc)
                {
                    entryTimeStamp = entryTimeStamp.ToUniversalTime();
                }

                // Half-open range: From is included and To is excluded. For example, with From
                // 10:00 and To 11:00 an entry at 11:00 is dropped and an entry at 10:00 is kept.
                if ((entryTimeStamp < _TimeRange.From) || (entryTimeStamp >= _TimeRange.To))
                {
                    return (false);  // This log entry's 'timestamp' does not fall within the time range passed into the 'ActivityLogGetStream()' function.
                }

                // Return true because this log entry is within the time range passed into the 'ActivityLogGetStream()' function.
                return (true);
            }
            catch (Exception e)
            {
                // Any failure only excludes this entry, so one bad entry does not stop the rest of
                // the stream.
                _Logger.Error("Error encountered with a log entry while filtering the activity log.", e);
                LogProblemLogEntryElement(logEntryElement);

                return (false);
            }
        }

        // ##########################################################################################################

        /// <summary>
        /// The UpdateHistoryGetStream() function returns a System.IO.Stream object for the update installations
        /// associated with the passed in component/application name.
        /// The function filters the activity log for log entrys with a well-formed 'appname' element that contains data that matches the 'applicationName' parameter. For now, a
        /// well-formed 'appname' element is considered to be one that exists as a child of the root of a log entry and that contains data.
        /// The function also filters the activity log for log entrys with a well formed 'level' element that contains 'Normal' data. The function further filters the activity log
        /// for log entrys with a well formed chain of 'data' 'Type' and 'Status' elements that contain 'Install' and 'Success' data respectivley.
        /// </summary>
        /// <param name="activityLogPathName">
        /// Inputs the absolute path and name of the activity log.
        /// </param>
        /// <param name="applicationName">
        /// Inputs the name of the component or application (as it is foundin the activity log) for which an update history should be generated.
        /// Typical application names in the activity log are 'PackageManager' (COTS), 'Obviria' (custom updates), 'Incus' and (Remediation).
        /// </param>
        /// <returns>Returns a System.IO.Stream object that contains the appropriately built update history 'application' elements.</returns>
        public Stream UpdateHistoryGetStream(string activityLogPathName, string applicationName)
        {
            // Unlike ActivityLogGetStream, there is no time range; every matching entry in the log
            // is considered.
            ValidateUpdateHistoryGetStreamInputs(activityLogPathName, applicationName);

            // Set private field to value from parameter 'applicationName'
            // so that it is available for use within the FilterForGetUpdateHistoryApi() function
            _UpdateHistoryApplicationName = applicationName;

            // Create the ActivityLogStream, filtering the log entries with the
            // FilterForGetUpdateHistoryApi() call back function provided to the ActivityLogStream.
            return (new ActivityLogStream(activityLogPathName, FilterForGetUpdateHistoryApi, Language.English, LogFormat.Info, PackageType.System));
        }

        // #####################################################

        private void ValidateUpdateHistoryGetStreamInputs(string activityLogPathName, string applicationName)
        {
            // Verify inputs
            if (string.IsNullOrWhiteSpace(activityLogPathName))
            {
                throw (new System.ArgumentException("activityLogPathName"));
            }

            if (string.IsNullOrWhiteSpace(applicationName))
            {
                throw (new System.ArgumentException("applicationName"));
            }
        }

        // #####################################################

        bool FilterForGetUpdateHistoryApi(System.Xml.Linq.XElement logEntryElement)
        {
            if (!IsLogEntryValid(logEntryElement))
            {
                return (false);
            }

            try
            {
                // First check if this log entry is for the specified component/application name
                if (logEntryElement?.Element("appname")?.Value != _UpdateHistoryApplicationName)
                {
                    return (false);
                }

                // Check to make sure that the 'level' element of this log entry is 'Normal' since the UpdateHistoryGetStream() function
                // filters for updates installed (and not for software notifications, patch-on-boot notifications, pre-check errors,
                // update downloads, etc.). All of those types of log entries have a 'level' data of 'Diagnostic', while all update with
                // a 'level' data of 'Normal'.
                if ((string)logEntryElement?.Element("level") != CustomLevel.Normal.ToString())
                {
                    return (false);
                }

                // Check to see if the update is one that was installed or uninstalled
                // by checking the 'Type' and 'Status' elements of the log entry's 'data'
                // element to see if the log entry indicates that the update was installed
                XElement dataElement = logEntryElement?.Element("data");

                // Missing or blank Type or Status rejects the entry before the string compares,
                // which is what keeps type and status non-null in IsLogEntryForInstallSuccess.
                if (!DoesChildElementExistAndIsNotEmpty(dataElement, "Type") ||
                    !DoesChildElementExistAndIsNotEmpty(dataElement, "Status"))
                {
                    return (false);  // For the sake of being an update history entry, the 'data' element of the log entry has to have an
                                     // installation and successful element.
                }

                string type = dataElement?.Element("Type")?.Value;
                string status = dataElement?.Element("Status")?.Value;

                if (!IsLogEntryForInstallSuccess(type, status))
                {
                    return (false);
                }

                // If this passes, this will be an update history entry that will appear in the update history
                // stream (it is for a log entry that indicates that an update was installed).

                // Finally, verify the integrity of the 'data' element and the values within it.
                return (IsLogEntryDataForInstallSuccessValid(logEntryElement, dataElement));
            }
            catch (Exception e)
            {
                _Logger.Error("Error encountered with a log entry while filtering the activity log for update history entries.", e);
                LogProblemLogEntryElement(logEntryElement);

                return (false);  // Since packages may not actually indeed be installed,
                                 // simply decide to omit them from the update history
                                 // in lieu of terminating the process due to errors
                                 // encoutered during processing of the filter function
            }
        } // End function FilterForGetUpdateHistoryApi(...)

        // ##########################################################

        private bool IsLogEntryForInstallSuccess(string type, string status)
        {
            // To meet the minimum criteria of being able to construct a complete update history entry, we
            // need log entries that indicate that an update was successfully installed.
            if (type.Equals("Install") && status.Equals("Success"))
            {
                return (true);
            }
            else
            {
                return (false);  // The log entry does not indicate that an update was successfully installed
            }
        }

        // #####################################################

        bool IsLogEntryValid(System.Xml.Linq.XElement logEntryElement)
        {
            if (logEntryElement == null)
            {
                return false;
            }

            try
            {
                // Verify that the log entry has the neccessary child elements (and warn/log them as missing if they are not found)
                // to abide by the current criteria for building an XML 'application' element (that contains an 'application' entry).
                if (!DoesRequiredLogEntryChildElementExist(logEntryElement, "appname") ||
                    !DoesRequiredLogEntryChildElementExist(logEntryElement, "data") ||
                    !DoesRequiredLogEntryChildElementExist(logEntryElement, "level") ||
                    !DoesRequiredLogEntryChildElementExist(logEntryElement, "message") ||
                    !DoesRequiredLogEntryChildElementExist(logEntryElement, "source") ||
                    !DoesRequiredLogEntryChildElementExist(logEntryElement, "timestamp"))
                {
                    return (false);  // We'll consider a log entry to be corrupt and not contain
                                     // an update (or add any other type of log entry to the activity log)
                                     // for other than a test build if it is missing any of the above child
                                     // elements (if it is corrupt, we cannot construct a complete 'application'
                                     // element or guarantee that the 'application' element would be valid
                                     // relative to the ActivityLog.xsd schema)
                }

                // Verify that the log entry has a child elements with data (and warn/log
                // them as missing if they do not have data) to abide by the minimum
                // criteria for building an XML 'application' element (that contains an 'application' entry).
                if (IsRequiredLogEntryChildElementEmpty(logEntryElement, "appname") ||
                    IsRequiredLogEntryChildElementEmpty(logEntryElement, "level") ||
                    IsRequiredLogEntryChildElementEmpty(logEntryElement, "message") ||
                    IsRequiredLogEntryChildElementEmpty(logEntryElement, "timestamp"))
                {
                    return (false);  // We'll consider a log entry to be corrupt and not contain an
                                     // update to be written to the history or activity log if it is
                                     // missing data for any of the above child elements (if it is
                                     // corrupt, we cannot construct a complete and valid 'application'
                                     // element (of course, with the exception of the 'application' entry's
                                     // 'appname', 'level', 'status' and 'timestamp' elements)
                }

                // Validate the data of the 'level' element of the log entry
                string level = logEntryElement.Element("level").Value;

                // Only the Normal, Diagnostic and Debug levels are accepted, matched
                // case-sensitively by Name.
                if (!level.Equals(CustomLevel.Normal.Name) &&
                    !level.Equals(CustomLevel.Diagnostic.Name) &&
                    !level.Equals(CustomLevel.Debug.Name))
                {
                    _Logger.Warn("Invalid 'level' value of '" + string.Format("{0}", level) + "' " +
                        "was found within a log entry in the activity log");
                    LogProblemLogEntryElement(logEntryElement);

                    return (false);
                }

                // Validate the data of the 'timestamp' element of the log entry
                DateTime dateTime;

                // This uses the same current-culture parse as DateTime.Parse in
                // FilterForGetActivityLogApi, so an entry that passes here should not fail to
                // parse there.
                if (!DateTime.TryParse(logEntryElement.Element("timestamp").Value, out dateTime))
                {
                    _Logger.Warn("Invalid 'timestamp' value of '" + string.Format("{0}", logEntryElement.Element("timestamp").Value) + "' " +
                        "was found within a log entry in the activity log");
                    LogProblemLogEntryElement(logEntryElement);

                    return (false);
                }

                // If we make it this far, then this log entry is still valid for building into an XML element
                return (true);
            }
            catch (Exception e)
            {
                _Logger.Error("Error encountered while validating a log entry from the activity log.", e);
                LogProblemLogEntryElement(logEntryElement);

                return (false);
            }
        } // End function IsLogEntryValid(...)

        // #####################################################

        private bool IsLogEntryDataForInstallSuccessValid(System.Xml.Linq.XElement logEntryElement, System.Xml.Linq.XElement dataElement)
        {
            if (dataElement == null)
            {
                return (false);
            }

            try
            {
                // Verify that the 'data' element of the log entry (that indicates that
                // the update was successfully installed) has the neccessary child
                // elements (and warn/log them as missing if they are not found) to abide
                // by the current criteria for building an XML 'application' element (that
                // contains an 'application' entry signifying an installing update).
                if (!DoesRequiredDataChildElementExist(logEntryElement, dataElement, "Name") ||
                    !DoesRequiredDataChildElementExist(logEntryElement, dataElement, "UpdateType") ||
                    !DoesRequiredDataChildElementExist(logEntryElement, dataElement, "VendorVersion"))
                {
                    return (false);  // We'll consider a log entry to be corrupt and not contain an update installation
                                     // if it is missing any of the above child elements (if it is corrupt, we cannot
                                     // construct a complete 'application' element or a valid 'application' element
                                     // relative to the ActivityLog.xsd schema)
                }

                // Verify that the 'data' element of the log entry has a child elements with data
                // (and warn/log them as missing if they do not have data) to abide by the minimum criteria
                // for building an XML 'application' element (that contains an 'application' entry).
                if (IsRequiredDataChildElementEmpty(logEntryElement, dataElement, "Name") ||
                    IsRequiredDataChildElementEmpty(logEntryElement, dataElement, "UpdateType") ||
                    IsRequiredDataChildElementEmpty(logEntryElement, dataElement, "VendorVersion"))
                {
                    return (false);  // We'll consider a log entry to be corrupt and not contain
                                     // an update to be written to the history or activity log
                                     // if it is missing data for any of the above child elements
                                     // (if it is corrupt, we cannot construct a complete and valid
                                     // 'application' element (of course, with the exception of the
                                     // 'application' entry's 'appname', 'level', 'status' and 'timestamp' elements)
                }

                // Return true to indicate that the log entry is considered a valid log entry that is to be written to update history
                return (true);
            }
            catch (Exception e)
            {
                _Logger.Error("Error encountered while validating a 'data' element of a log entry from the activity log.", e);
                // Logs only the data element here, where the helper methods log the whole log
                // entry.
                LogProblemLogEntryElement(dataElement);

                return (false);
            }
        } // End function IsLogEntryDataForInstallSuccessValid(...)

        // #####################################################

        private bool DoesChildElementExistAndIsNotEmpty(XElement parentElement, string childElementName)
        {
            if (parentElement.Element(childElementName) == null)
            {
                return (false);
            }
            else if (parentElement.Element(childElementName).IsEmpty ||
                     string.IsNullOrWhiteSpace(parentElement.Element(childElementName).Value))
            {
                return (false);
            }
            else
            {
                return (true);
            }
        }

        // #####################################################

        private bool DoesRequiredLogEntryChildElementExist(System.Xml.Linq.XElement logEntryElement, string childElementName)
        {
            // Check to make sure that the log entry has the neccessary child element to contain an update
            if (logEntryElement.Element(childElementName) == null)
            {
                _Logger.Warn("Required '" + string.Format("{0}", childElementName) + "' element is missing " +
                    "from within a log entry in the activity log");
                LogProblemLogEntryElement(logEntryElement);

                return (false);  // We'll consider a log entry to be corrupt and not contain an update (or add any other type
                                 // of log entry to the activity log) for other than a test build if it is missing any of the
                                 // above child elements (if it is corrupt, we cannot construct a complete 'application' element
                                 // or guarantees that the 'application' element would be valid relative to the ActivityLog.xsd schema)
            }

            return (true);
        }

        // #####################################################

        private bool IsRequiredLogEntryChildElementEmpty(XElement parentElement, string childElementName)
        {
            // Check to make sure that the log entry has the neccessary child elements to be written into the activity log and
            // to be used to build an XML 'application' element to contain an update 'application' entry
            if (parentElement.Element(childElementName).IsEmpty ||
                string.IsNullOrWhiteSpace(parentElement.Element(childElementName).Value))
            {
                _Logger.Warn("Required '" + string.Format("{0}", childElementName) + "' element within a log entry in the activity log is empty");
                LogProblemLogEntryElement(parentElement);

                return (true);  // We'll consider a log entry to be corrupt and not contain an update to be written to the
                                // history or activity log if it is missing data for any of the above child elements
                                // (if it is corrupt, we cannot construct a complete and valid 'application' element
                                // (of course, with the exception of the 'application' entry's 'appname', 'level', 'status'
                                // and 'timestamp' elements)
            }

            return (false);
        }

        // #####################################################

        private bool DoesRequiredDataChildElementExist(System.Xml.Linq.XElement logEntryElement, System.Xml.Linq.XElement dataElement, string childElementName)
        {
            // Check to make sure that the log entry has the neccessary child element to contain an update
            if (dataElement.Element(childElementName) == null)
            {
                _Logger.Warn("Required '" + string.Format("{0}", childElementName) + "' element of a 'data' element is missing " +
                    "from within a log entry in the activity log");
                LogProblemLogEntryElement(logEntryElement);

                return (false);  // We'll consider a log entry to be corrupt and not contain an update installation
                                 // if it is missing any of the above child elements (if it is corrupt, we cannot
                                 // construct a complete 'application' element or a valid 'application' element
                                 // relative to the ActivityLog.xsd schema)
            }

            return (true);
        }

        // #####################################################

        private bool IsRequiredDataChildElementEmpty(System.Xml.Linq.XElement logEntryElement, System.Xml.Linq.XElement dataElement, string childElementName)
        {
            // Check to make sure that the log entry has the neccessary child elements to be written into
            // the activity log and to be used to build an XML 'application' element to contain an
            // update installation 'application' entry
            if (dataElement.Element(childElementName).IsEmpty ||
                string.IsNullOrWhiteSpace(dataElement.Element(childElementName).Value))
            {
                _Logger.Warn("Required '" + string.Format("{0}", childElementName) + "' element of a 'data' element " +
                    "within a log entry in the activity log is empty");
                LogProblemLogEntryElement(logEntryElement);

                return (true);
            }

            return (false);
        }

        // #####################################################

        private void LogProblemLogEntryElement(System.Xml.Linq.XElement logEntryElement)
        {
            if (logEntryElement == null)
            {
                return;
            }

            // A failure while logging the problem entry is swallowed so it cannot turn a rejected
            // entry into a failure of the filter callback.
            try
            {
                _Logger.Info("The log entry with the problem is:" + "\n" + string.Format("{0}", logEntryElement));
            }
            catch
            {
                // Do not handle exceptions, squelch the exception and simply return since errors with this function are
                // expected to be minor and not to impact on the overall processing of the call-back handler function
            }
        } // End function LogProblemLogEntryElement(...)
    }
}
