/*
 * Holds a username and password pair. Two users are equal only when both strings match.
 */
namespace Ipp.Core
{
    public class User
    {
        public User() { }

        public User(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; set; }
        public string Password { get; set; }

        public override bool Equals(object obj)
        {
            return obj is User user && Username == user.Username && Password == user.Password;
        }

        public override int GetHashCode()
        {
            // A null part adds zero to the hash. For example, a user with a null password hashes
            // to Username's hash times 13.
            return (Username?.GetHashCode() ?? 0) * 13 + (Password?.GetHashCode() ?? 0) * 29;
        }
    }
}
