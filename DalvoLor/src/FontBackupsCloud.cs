using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor
{
    /// <summary>
    /// Font settings sync kept among the account's font backups, through
    /// SettingsBackupsCloud.ExecuteAsync: the Windows slot (the backup named SlotName) holds the
    /// settings last synced from Windows and is what a sync merges in; the managed backup (named by
    /// CreatePreview) keeps the merged cloud settings whenever the slot has changed since that
    /// backup was last written.
    /// </summary>
    internal static class FontBackupsCloud
    {
        private const string SlotName = "Windows 自动同步";
        private const string ManagedPrefix = "自动合并备份 ";

        internal sealed class Backup
        {
            internal string Id = "";
            internal string Name = "";
            internal long Revision;
        }

        internal sealed class Snapshot
        {
            internal Backup Slot = new Backup();
            internal Backup ManagedBackup = new Backup();
            /// <summary>The slot's settings; empty when there is no slot yet.</summary>
            internal Dictionary<string, object> Settings = new Dictionary<string, object>();
            internal bool HasRemoteChange;
            internal long WindowsRevision => Slot.Revision;
        }

        /// <summary>
        /// The name a newly created managed backup gets: when it was made and how many categories
        /// it holds, e.g. "自动合并备份 2025-01-02 03:04:05（3 个分类）".
        /// </summary>
        internal static string CreatePreview(string settingsJson, DateTime now)
        {
            int categories = FontSettingsSnapshot.Parse(settingsJson).TryGetValue("categories", out object value)
                && value is ICollection list ? list.Count : 0;
            return ManagedPrefix + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "（" + categories + " 个分类）";
        }

        internal static async Task<Snapshot> ReadAsync(this SettingsBackupsCloud cloud, string token, string accountId, CancellationToken cancellation)
        {
            RequireAccount(accountId);
            List<Backup> rows = await ListAsync(cloud, token, cancellation).ConfigureAwait(false);
            var snapshot = new Snapshot();
            Backup slot = rows.FirstOrDefault(row => row.Name == SlotName);
            Backup managed = rows.FirstOrDefault(row => row.Name.StartsWith(ManagedPrefix, StringComparison.Ordinal));
            Dictionary<string, object> managedSettings = null;
            if (slot != null)
            {
                snapshot.Slot = slot;
                snapshot.Settings = await ReadSettingsAsync(cloud, token, slot, cancellation).ConfigureAwait(false);
            }
            if (managed != null)
            {
                snapshot.ManagedBackup = managed;
                managedSettings = await ReadSettingsAsync(cloud, token, managed, cancellation).ConfigureAwait(false);
            }
            snapshot.HasRemoteChange = slot != null
                && (managedSettings == null || !FontSettingsSync.HasSameSyncData(snapshot.Settings, managedSettings));
            return snapshot;
        }

        /// <summary>
        /// Writes settings (an object or its JSON) at the revision the caller read. A create with a
        /// revision writes the existing Windows slot, whose id is looked up again; an update without
        /// an id creates the managed backup, named by preview. A create gets name, then preview,
        /// then SlotName as its name.
        /// </summary>
        internal static async Task ManageAsync(this SettingsBackupsCloud cloud, string token, string accountId, string action,
            string id, string name, object settings, string preview, long revision, CancellationToken cancellation)
        {
            RequireAccount(accountId);
            var command = new Dictionary<string, object?>
            {
                ["settings"] = settings is string json ? FontSettingsSnapshot.Parse(json) : settings
            };
            if (action == "create" && revision != 0)
            {
                id = (await ListAsync(cloud, token, cancellation).ConfigureAwait(false)).FirstOrDefault(row => row.Name == SlotName)?.Id
                    ?? throw new InvalidOperationException("备份已有变化，请刷新列表后重试。");
                action = "update";
            }
            if (action == "update" && string.IsNullOrEmpty(id)) action = "create";
            command["action"] = action;
            if (action == "create")
            {
                command["name"] = !string.IsNullOrEmpty(name) ? name : !string.IsNullOrEmpty(preview) ? preview : SlotName;
            }
            else
            {
                command["id"] = id;
                command["revision"] = revision;
            }
            await cloud.ExecuteAsync(token, "font", command, cancellation).ConfigureAwait(false);
        }

        private static void RequireAccount(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) throw new InvalidOperationException("请先登录汇墨账号。");
        }

        /// <summary>
        /// The list rows {id, name, revision}; rows of another shape are skipped.
        /// </summary>
        private static async Task<List<Backup>> ListAsync(SettingsBackupsCloud cloud, string token, CancellationToken cancellation)
        {
            Dictionary<string, object?> list = await cloud.ExecuteAsync(token, "font",
                new Dictionary<string, object?> { ["action"] = "list" }, cancellation).ConfigureAwait(false);
            var rows = new List<Backup>();
            if (!list.TryGetValue("backups", out object? items) || !(items is IEnumerable values) || items is string) return rows;
            foreach (object item in values)
            {
                if (item is Dictionary<string, object> row && row.TryGetValue("id", out object rowId) && rowId is string backupId
                    && row.TryGetValue("name", out object rowName) && rowName is string backupName
                    && row.TryGetValue("revision", out object rowRevision) && (rowRevision is int || rowRevision is long))
                    rows.Add(new Backup { Id = backupId, Name = backupName, Revision = Convert.ToInt64(rowRevision) });
            }
            return rows;
        }

        /// <summary>
        /// Reads one backup's settings and takes the revision the read reports.
        /// </summary>
        private static async Task<Dictionary<string, object>> ReadSettingsAsync(SettingsBackupsCloud cloud, string token, Backup backup, CancellationToken cancellation)
        {
            Dictionary<string, object?> read = await cloud.ExecuteAsync(token, "font",
                new Dictionary<string, object?> { ["action"] = "read", ["id"] = backup.Id }, cancellation).ConfigureAwait(false);
            backup.Revision = FontSettingsSnapshot.Integer(read.TryGetValue("revision", out object? revision) ? revision : null);
            return FontSettingsSnapshot.Object(read.TryGetValue("settings", out object? settings) ? settings : null);
        }
    }
}
