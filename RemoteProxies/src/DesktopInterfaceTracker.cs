/*
 * Tracks connected desktop-interface accounts by full NT4-style name and also groups them by the
 * user part after the last backslash, so a bare logon name can be resolved to its one connected
 * account. Add and Remove keep both case-insensitive dictionaries in step. The per-user sets are
 * changed only under a lock on the set itself, and the single-account lookup takes the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RemoteProxies
{
    class DesktopInterfaceTracker : IDesktopInterfaceTracker
    {
        private readonly ConcurrentDictionary<string, bool> connectedDesktopInterfaceIds = new ConcurrentDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Maps the user part to the set of full account names currently connected under it.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<string>> userDesktopInterfaceIdsForUsername = new ConcurrentDictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);

        public void Add(string nt4AccountName)
        {
            connectedDesktopInterfaceIds.TryAdd(nt4AccountName, true);
            // A new username gets a fresh set holding this account; an existing set is changed in
            // place under its lock, since HashSet is not thread-safe.
            userDesktopInterfaceIdsForUsername.AddOrUpdate(GetUsername(nt4AccountName), new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { nt4AccountName }, (username, uiIds) =>
            {
                lock (uiIds)
                {
                    uiIds.Add(nt4AccountName);
                    return uiIds;
                }
            });
        }

        public void Remove(string nt4AccountName)
        {
            connectedDesktopInterfaceIds.TryRemove(nt4AccountName, out var _);
            // For an unknown username this stores an empty set, so a later lookup throws the "no
            // active ID" error rather than the "unknown" one.
            userDesktopInterfaceIdsForUsername.AddOrUpdate(GetUsername(nt4AccountName), new HashSet<string>(StringComparer.InvariantCultureIgnoreCase), (username, uiIds) =>
            {
                lock (uiIds)
                {
                    uiIds.Remove(nt4AccountName);
                    return uiIds;
                }
            });
        }

        public bool Contains(string nt4AccountName)
        {
            return connectedDesktopInterfaceIds.TryGetValue(nt4AccountName, out var _);
        }

        public IEnumerable<string> GetAll()
        {
            return connectedDesktopInterfaceIds.Keys.ToList();
        }

        public string GetDesktopInterfaceNt4AccountName(string username)
        {
            // Resolves only when exactly one account is registered for the user; the unknown,
            // empty and ambiguous cases each throw InvalidOperationException.
            if (!userDesktopInterfaceIdsForUsername.TryGetValue(username, out var uiIdsForUsername))
                throw new InvalidOperationException($"Could not get DesktopInterface ID for logon username [{username}], because the logon name is unknown.");

            lock (uiIdsForUsername)
            {
                if (uiIdsForUsername.Count == 0)
                    throw new InvalidOperationException($"Could not get DesktopInterface ID for logon username [{username}], because there is no active ID registered.");

                if (uiIdsForUsername.Count > 1)
                    throw new InvalidOperationException($"Could not get DesktopInterface ID for logon username [{username}], because there are multiple active IDs [{string.Join(",", uiIdsForUsername)}].");

                return uiIdsForUsername.Single();
            }
        }

        public string FirstUsername()
        {
            // Returns the first user with a non-empty set; ConcurrentDictionary has no defined
            // order, and First throws InvalidOperationException when no such user exists.
            return userDesktopInterfaceIdsForUsername.First(keyValue => keyValue.Value.Count > 0).Key;
        }

        private static string GetUsername(string nt4AccountName)
        {
            return nt4AccountName.Substring(nt4AccountName.LastIndexOf(@"\", StringComparison.InvariantCultureIgnoreCase) + 1);
        }
    }
}
