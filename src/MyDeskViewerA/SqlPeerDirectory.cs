/*
 * Caches the signed-in account's peer groups and peer machines from the API bootstrap call, and
 * answers name and group lookups from that cache. RefreshAsync builds both lists, then replaces
 * Groups and Users wholesale while holding a one-at-a-time lock. During that build it cleans up
 * names and makes sure group 1 exists as "All". The lookup methods read whichever lists were last
 * stored, without taking the lock. SetUserId clears the cache when the user changes, while a
 * refresh takes its user id from the stored session. Machine, user-machine and group names are
 * matched ignoring case and surrounding whitespace.
 */
using elmetix;
using pl.elmetix.MyDeskViewerA;
using pl.elmetix.eViewCore;
using System.Runtime.CompilerServices;

namespace pl.elmetix.MyDeskViewerA
{
    public sealed class SqlPeerDirectory
    {
        private const string LogPrefix = "SqlPeerDirectory.cs";

        /// <summary>
        /// Serializes RefreshAsync, so a second caller waits for the first refresh to finish and
        /// then fetches again.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        public double UserId { get; private set; }
        public IReadOnlyList<SqlGroupListItem> Groups { get; private set; } = Array.Empty<SqlGroupListItem>();
        public IReadOnlyList<SqlUserListItem> Users { get; private set; } = Array.Empty<SqlUserListItem>();
        public DateTime LastRefresh { get; private set; } = DateTime.MinValue;
        public string LastError { get; private set; } = "";

        public SqlPeerDirectory(double userId = 1)
        {
            SetUserId(userId);
        }

        public void SetUserId(double userId)
        {
            // Non-positive ids fall back to 1. Because ids are doubles, equality uses a 0.000001
            // tolerance, and setting the same id again keeps the cached lists.
            double normalizedUserId = userId > 0 ? userId : 1;
            if (Math.Abs(UserId - normalizedUserId) < 0.000001)
                return;

            UserId = normalizedUserId;

            Groups = Array.Empty<SqlGroupListItem>();
            Users = Array.Empty<SqlUserListItem>();
            LastRefresh = DateTime.MinValue;
            LastError = "";
        }

        public async Task<bool> RefreshAsync([CallerMemberName] string from = "")
        {
            await _refreshLock.WaitAsync();
            try
            {
                try
                {
                    // Without a stored session, this throw lands in the catch below, so the call
                    // returns false with LastError set instead of propagating.
                    var session = ApiSessionService.GetStoredSessionInfo() ?? throw new InvalidOperationException("No authenticated MyDeskViewer API session is available.");
                    // The session's id replaces UserId directly, so it matches the UserId stamped
                    // on the groups built below, which GetGroupName filters on.
                    UserId = session.UserId;
                    using var apiClient = await ApiSessionService.CreateAuthenticatedApiAsync();
                    var bootstrap = await apiClient.GetBootstrapAsync();
                    // A blank group name becomes "All" for id 1 and "Group N" otherwise; for
                    // example, id 7 with an empty name becomes "Group 7".
                    var groups = bootstrap.Groups
                        .Select(x => new SqlGroupListItem
                        {
                            Id = x.Id,
                            UserId = session.UserId,
                            Name = string.IsNullOrWhiteSpace(x.Name)
                                ? (Math.Abs(x.Id - 1) < 0.000001 ? "All" : "Group " + x.Id)
                                : x.Name.Trim()
                        })
                        .ToList();

                    // When the API omits group 1, it is inserted at the front, so GetGroupOrder
                    // ranks "All" first.
                    if (!groups.Any(x => Math.Abs(x.Id - 1) < 0.000001))
                    {
                        groups.Insert(0, new SqlGroupListItem
                        {
                            Id = 1,
                            UserId = session.UserId,
                            Name = "All"
                        });
                    }

                    // Null strings become empty, and any group id of 1 or less, including 0 or
                    // negative, is mapped to group 1.
                    var users = bootstrap.Peers
                        .Select(x => new SqlUserListItem
                        {
                            Id = x.Id,
                            UserId = session.UserId,
                            MachineId = x.MachineId ?? "",
                            UserMachine = x.UserMachine ?? "",
                            Merge = x.Merge,
                            OwnName = x.OwnName ?? "",
                            GroupId = x.GroupId > 1 ? x.GroupId : 1
                        })
                        .ToList();

                    // Both lists are assigned only after they are fully built, so a failed fetch
                    // leaves the previous lists and LastRefresh in place.
                    Groups = groups;
                    Users = users;
                    LastRefresh = DateTime.Now;
                    LastError = "";
                    await elog.log(LogPrefix, from, $"API loaded groups={groups.Count}, userlist={users.Count}, userId={session.UserId}");
                    return true;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    await elog.log(LogPrefix, from, "API refresh failed: " + ex.Message);
                    return false;
                }
            }
            finally
            {
                // Releasing in finally frees the lock even if the logging call in the catch
                // throws.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Tries a match on both keys first, then machine id alone, then user-machine alone, and
        /// returns the first hit in Users order. For example, ("PC1", "bob") with no exact pair but
        /// a row for PC1 returns that row.
        /// </summary>
        public SqlUserListItem FindUser(string machineId, string userMachine = null)
        {
            string normalizedMachineId = Normalize(machineId);
            string normalizedUserMachine = Normalize(userMachine);

            if (normalizedMachineId.Length == 0 && normalizedUserMachine.Length == 0)
                return null;

            if (normalizedMachineId.Length > 0 && normalizedUserMachine.Length > 0)
            {
                SqlUserListItem exact = Users.FirstOrDefault(x =>
                    Normalize(x.MachineId) == normalizedMachineId &&
                    Normalize(x.UserMachine) == normalizedUserMachine);

                if (exact != null)
                    return exact;
            }

            // A blank key is never used as a filter, so rows with empty fields cannot match an
            // empty argument.
            if (normalizedMachineId.Length > 0)
            {
                SqlUserListItem byMachine = Users.FirstOrDefault(x => Normalize(x.MachineId) == normalizedMachineId);
                if (byMachine != null)
                    return byMachine;
            }

            if (normalizedUserMachine.Length > 0)
            {
                SqlUserListItem byUserMachine = Users.FirstOrDefault(x => Normalize(x.UserMachine) == normalizedUserMachine);
                if (byUserMachine != null)
                    return byUserMachine;
            }

            return null;
        }

        public string GetOwnName(string machineId, string userMachine = null, string fallback = "")
        {
            SqlUserListItem user = FindUser(machineId, userMachine);
            if (user == null)
                return fallback;

            // A stored name of only whitespace counts as missing and yields the fallback.
            string ownName = (user.OwnName ?? "").Trim();
            return ownName.Length > 0 ? ownName : fallback;
        }

        public string GetGroupNameForPeer(string machineId, string userMachine = null, string fallback = "All")
        {
            SqlUserListItem user = FindUser(machineId, userMachine);
            return user == null ? fallback : GetGroupName(user.GroupId, fallback);
        }

        /// <summary>
        /// Any id at or below 1 returns "All" regardless of the fallback. Other ids need a group
        /// with that id loaded for the current UserId.
        /// </summary>
        public string GetGroupName(double groupId, string fallback = "All")
        {
            if (groupId <= 1)
                return "All";

            SqlGroupListItem group = Groups.FirstOrDefault(x => x.Id == groupId && x.UserId == UserId);
            if (group == null)
                return fallback;

            string name = (group.Name ?? "").Trim();
            return name.Length > 0 ? name : fallback;
        }

        /// <summary>
        /// Returns the group's position in Groups, or int.MaxValue when the name is absent, so
        /// unknown names sort after every known group.
        /// </summary>
        public int GetGroupOrder(string groupName)
        {
            string normalized = Normalize(groupName);
            for (int i = 0; i < Groups.Count; i++)
            {
                if (Normalize(Groups[i].Name) == normalized)
                    return i;
            }

            return int.MaxValue;
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Group row built by RefreshAsync; UserId records the session user it was loaded for.
        /// </summary>
        public sealed class SqlGroupListItem
        {
            public double Id { get; set; }
            public double UserId { get; set; }
            public string Name { get; set; } = "";
        }

        public sealed class SqlUserListItem
        {
            public double Id { get; set; }
            public double UserId { get; set; }
            public string MachineId { get; set; } = "";
            public string UserMachine { get; set; } = "";
            public int Merge { get; set; }
            public string OwnName { get; set; } = "";
            public double GroupId { get; set; }
        }
    }
}
