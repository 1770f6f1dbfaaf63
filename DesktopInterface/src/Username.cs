/*
 * Turns a format template, username and domain into a login name string. A template containing '@'
 * is not formatted: it yields the current Windows user's principal name from the directory
 * service, or Domain\Username if that lookup throws or returns null. Other templates go through
 * string.Format. The constructor builds the directory service through an overridable method, so a
 * subclass can supply another IDirectoryService.
 */
using NLog;
using System;
using System.Linq;
using System.Security.Principal;

namespace DesktopInterface
{
    public class Username
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        protected IDirectoryService directoryService;

        public Username()
        {
            CreateDirectoryService();
        }


        protected virtual void CreateDirectoryService()
        {
            directoryService = new DirectoryService();
        }

        internal string Format(string template, string username, string domainName)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }

            if (domainName == null)
            {
                throw new ArgumentNullException(nameof(domainName));
            }

            // An empty username returns an empty string before the '@' check, so no directory
            // lookup happens.
            if (string.IsNullOrEmpty(username))
            {
                return string.Empty;
            }

            if (template.Contains('@'))
            {
                string upn = null;
                try
                {
                    upn = directoryService.CurrentUserPrincipalName;
                }
                catch (Exception e)
                {
                    logger.Error(e, "User principal name cannot be obtain from system due to exception.");
                }
                // Null here covers both a thrown lookup and a null result.
                if (upn != null)
                {
                    return upn;
                }
                else
                {
                    logger.Info("Current User Principal Name is null. Fall back to usernameFormat=Domain\\Username.");
                    return domainName + @"\" + username;
                }
            }

            // Username fills {0} and domain fills {1}, so "{1}\{0}" with "bob" and "CORP" gives
            // "CORP\bob".
            return string.Format(template, username, domainName);
        }
    }

    public interface IDirectoryService
    {
        string CurrentUserPrincipalName { get; }
    }

    public class DirectoryService : IDirectoryService
    {
        public string CurrentUserPrincipalName { get { return System.DirectoryServices.AccountManagement.UserPrincipal.Current.UserPrincipalName; } }
    }

}
