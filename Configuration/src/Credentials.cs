/*
 * Parses a "user|password" string into read-only credentials, decrypting the password when it
 * starts with "code,". Null input, input without '|', or a password that fails to decrypt yields
 * empty user name and password, never null.
 */
using NLog;
using System;
using Contracts;

namespace Configuration
{
    public class Credentials
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public readonly string UserName;
        public readonly string Password;

        private Credentials(string userName = "", string password = "")
        {
            UserName = userName;
            Password = password;
        }

        public static Credentials Parse(string configString)
        {
            if (configString == null)
            {
                return new Credentials("", "");
            }

            // Splits at the first '|' only, so "u|a|b" gives user "u" and password "a|b".
            var indexOfSeparator = configString.IndexOf('|');

            if (indexOfSeparator == -1)
            {
                return new Credentials("", "");
            }

            var userName = configString.Substring(0, indexOfSeparator);
            var password = configString.Substring(indexOfSeparator + 1);

            try
            {
                if (password.StartsWith("code,"))
                {
                    password = password.Decrypt();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to decrypt password.");
                return new Credentials("", "");
            }

            return new Credentials(userName, password);
        }

    }
}
