using System;
using System.Xml;
using System.Text.RegularExpressions;
using Contracts;
using NLog;
using System.Linq;

namespace Configuration
{
    public static class JobInfoExtensions 
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Will extract user name from <paramref name="jobInfo"/> and assign it to its <see cref="JobInfo.SafeQUserName"/> property.
        /// Will also remove user name from <paramref name="jobInfo"/> title if <paramref name="configuration"/> dictates to do so.
        /// </summary>
        public static void ExtractUserFromTitle(this JobInfo jobInfo, IReceiveConfiguration configuration)
        {
            try
            {
                logger.Debug("Extracting username from job title.");

                var titleParts = Regex.Split(jobInfo.Title, configuration.UserNameDelimiterInJobTitle);
                if (titleParts.Length <= configuration.UserNameIndexInJobTitle)
                {
                    logger.Warn($"Cannot extract username from title [{jobInfo.Title}]. Title has only [{titleParts.Length}] parts, but user name index is [{configuration.UserNameIndexInJobTitle}].");
                    return;
                }

                jobInfo.SafeQUserName = titleParts[configuration.UserNameIndexInJobTitle];
                logger.Info($"SafeQUsername [{jobInfo.SafeQUserName}] was parsed from job title [{jobInfo.Title}].");

                // If we want just to extract the username out of the title and add it to the username, 
                // but we don't actually want to remove the username from the job title, just exit.
                if (configuration.PreserveJobTitle)
                {
                    return;
                }

                var i = 0;
                var delimiters = Regex.Matches(jobInfo.Title, configuration.UserNameDelimiterInJobTitle);
                var userNameStart = configuration.UserNameIndexInJobTitle == 0 ? 0 : delimiters[configuration.UserNameIndexInJobTitle - 1].Index + delimiters[configuration.UserNameIndexInJobTitle - 1].Length;
                var newJobTitle = Regex.Replace(
                    jobInfo
                        .Title
                        .Remove(userNameStart, jobInfo.SafeQUserName.Length),
                    configuration.UserNameDelimiterInJobTitle,
                    delimiter => {
                        if (configuration.RemoveDelimiterAfterParsedUsername) {
                            if (i++ == configuration.UserNameIndexInJobTitle) {
                                return "";
                            }
                        } else {
                            if (++i == configuration.UserNameIndexInJobTitle) {
                                return "";
                            }
                        }

                        return delimiter.ToString();
                    }
                );

                logger.Debug($"SafeQUsername [{jobInfo.SafeQUserName}] is removed from job title [{jobInfo.Title}]. New job title is [{newJobTitle}]");
                jobInfo.Title = newJobTitle;
            }
            catch (Exception e)
            {
                jobInfo.SafeQUserName = null;
                logger.Error(e, $"Problem occured when extracting username from title [{jobInfo.Title}].");
            }
        }


        /// <summary>
        /// Removes invalid characters from jobInfo title.
        /// </summary>
        public static void NormalizeTitle(this JobInfo jobInfo, IReceiveConfiguration configuration)
        {
            if (configuration.NormalizeJobTitle)
            {
                jobInfo.Title = jobInfo.Title.Where(XmlConvert.IsXmlChar).Aggregate("", (current, ch) => current + ch);
            }
        }
    }
}
