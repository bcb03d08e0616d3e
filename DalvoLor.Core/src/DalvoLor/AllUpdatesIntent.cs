/*
 * Keeps a user's approval of an all-software update list on disk and governs how that approval may
 * be reused. An intent moves from unapproved to approved through Approve, which freezes the
 * approved product keys. Separate one-shot flags let work resume after a system reboot or a
 * platform switch, and PrepareExplicitRetry re-arms them. Validate checks the whole record against
 * the account, channel, clock and internal consistency. AllUpdatesIntentStore saves only approved,
 * validated intents, encrypted per Windows user with DPAPI and swapped into place atomically, and
 * validates again on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor {
    /// <summary>
    /// One user confirmation for the current all-software update list.
    /// </summary>
    public sealed class AllUpdatesIntent {
        /// <summary>
        /// Validate accepts only schema version 1.
        /// </summary>
        public int SchemaVersion { get; set; }
        /// <summary>
        /// Must parse as a GUID in "N" form (32 hex digits, no dashes) or Validate rejects the
        /// record.
        /// </summary>
        public string PlanId { get; set; }
        /// <summary>
        /// Holds ReleasePolicySnapshot.Hash of the account id, not the raw id; Validate recomputes
        /// the hash and compares.
        /// </summary>
        public string Owner { get; set; }
        public string Channel { get; set; }
        /// <summary>
        /// Validate requires exactly 64 hex digits.
        /// </summary>
        public string PolicySha256 { get; set; }
        /// <summary>
        /// Kept as text; Validate requires it to parse, lie after now, and lie no more than two
        /// days past now.
        /// </summary>
        public string ExpiresUtc { get; set; }
        /// <summary>
        /// Between 1 and 64 non-null entries with distinct ordinal keys; the entry keyed "platform"
        /// is handled separately from products.
        /// </summary>
        public List<AllUpdatesItem> Items { get; set; }
        public bool IsApproved { get; set; }
        /// <summary>
        /// Filled once by Approve; must stay empty while IsApproved is false and never contains
        /// "platform".
        /// </summary>
        public List<string> ApprovedProductKeys { get; set; }
        /// <summary>
        /// Cleared by PrepareExplicitRetry and by every call to ConsumePlatformContinuation,
        /// matched or not.
        /// </summary>
        public bool ContinueAfterPlatformRestart { get; set; }
        public bool WaitingForSystemRestart { get; set; }
        /// <summary>
        /// Boot identity captured when the wait began; a later boot is compared with it through
        /// PrerequisiteRestartState.HasRestarted.
        /// </summary>
        public string PrerequisiteRestartBootId { get; set; }
        public string PrerequisiteRestartProductKey { get; set; }
        /// <summary>
        /// Blocks a second post-reboot continuation until an explicit retry resets it.
        /// </summary>
        public bool SystemRestartContinuationUsed { get; set; }

        /// <summary>
        /// Rows marked "updated" or "skipped" count as finished, so a batch with only failures
        /// still reports unfinished work.
        /// </summary>
        public bool HasUnfinishedUpdates() {
            return Items.Any(item => item.Status == "pending" || item.Status == "updating" || item.Status == "failed");
        }

        /// <summary>
        /// Permits asking a human again only when every reviewed target still exists.
        /// Newly available additions require a fresh plan; removed targets cannot be
        /// stretched to authorize a different item under the old approval.
        /// </summary>
        public bool HasSameReviewedTargets(AllUpdatesIntent fresh) {
            // Requires equal counts plus a match for every old item on key, release, version,
            // route and installed release. Only skipped versus not skipped is compared, so old A
            // pending matches fresh A failed, but any added item changes the count and fails.
            return Owner == fresh.Owner && Channel == fresh.Channel && Items.Count == fresh.Items.Count &&
                   Items.All(item => fresh.Items.Any(next => next.Key == item.Key &&
                                                             next.ReleaseId == item.ReleaseId &&
                                                             next.Version == item.Version &&
                                                             next.RouteChannel == item.RouteChannel &&
                                                             next.InstalledReleaseId == item.InstalledReleaseId &&
                                                             (next.Status == "skipped") == (item.Status == "skipped")));
        }

        /// <summary>
        /// An explicit user retry requests a new action, even if the earlier
        /// pass had already consumed its one-shot system-restart continuation.
        /// Keep the original approval and update plan; unfinished and failed
        /// rows become ordinary pending work, while updated rows remain skipped.
        /// </summary>
        public void PrepareExplicitRetry() {
            // With this cleared, ConsumePlatformContinuation returns false, so a retry cannot also
            // pass as a platform continuation.
            ContinueAfterPlatformRestart = false;
            ClearSystemRestartWait();
            // Re-arms the one-shot reboot continuation for the new attempt.
            SystemRestartContinuationUsed = false;
            // Rows that are pending, updated or skipped are left unchanged; Detail is overwritten
            // with a waiting-for-retry message.
            foreach (var item in Items.Where(item => item.Status == "failed" || item.Status == "updating")) {
                item.Status = "pending";
                item.Detail = "等待重试";
            }
        }

        /// <summary>
        /// Keep the approved batch around a product update that needs a fresh
        /// Windows session. The continuation must return to the exact same
        /// product in the install-all workflow.
        /// </summary>
        public void WaitForPrerequisiteRestart(string productKey, string bootIdentity) {
            // Only keys frozen by Approve may wait; "platform" is never in that list, so the
            // platform row cannot start a reboot wait.
            if (!IsApproved || !ApprovedProductKeys.Contains(productKey)) {
                throw new InvalidDataException("系统组件续办不属于已批准的软件。");
            }
            WaitingForSystemRestart = true;
            PrerequisiteRestartProductKey = productKey;
            // A null boot identity is stored as empty because Validate rejects a null
            // PrerequisiteRestartBootId.
            PrerequisiteRestartBootId = bootIdentity ?? "";
        }

        /// <summary>
        /// Resets to empty strings rather than null for the same Validate rule.
        /// </summary>
        public void ClearSystemRestartWait() {
            WaitingForSystemRestart = false;
            PrerequisiteRestartBootId = "";
            PrerequisiteRestartProductKey = "";
        }

        /// <summary>
        /// Consumes one post-reboot opportunity to install the same approved
        /// software. It does not authorize downgrades, extra software, or any
        /// platform self-update.
        /// </summary>
        public bool ConsumeSystemRestartContinuation(string bootIdentity) {
            // Three gates: a wait is recorded, the one shot is unused, and HasRestarted sees a
            // different boot from the stored one.
            if (!WaitingForSystemRestart ||
                SystemRestartContinuationUsed ||
                !PrerequisiteRestartState.HasRestarted(PrerequisiteRestartBootId, bootIdentity)) {
                return false;
            }
            // Only rows left "updating" by the interrupted pass go back to pending; failed rows
            // stay failed until an explicit retry.
            ClearSystemRestartWait();
            SystemRestartContinuationUsed = true;
            foreach (var item in Items.Where(item => item.Status == "updating")) {
                item.Status = "pending";
            }
            return true;
        }

        /// <summary>
        /// Consumes the one-shot continuation in every case. The reviewed
        /// platform item must match the running platform version, so a stale
        /// platform approval cannot be resurrected.
        /// </summary>
        public bool ConsumePlatformContinuation(string runningPlatformVersion) {
            // The flag is read and cleared before any check, so the continuation is spent even
            // when the version check fails.
            bool continuing = ContinueAfterPlatformRestart;
            ContinueAfterPlatformRestart = false;
            var platform = Items.SingleOrDefault(item => item.Key == "platform");
            Version reviewed;
            Version running;
            // Both strings must parse as Version and CompareVersion must report equality. For
            // example, with the flag set, running "2.1.0" against reviewed "2.1.0" gives true;
            // running "2.0.9" gives false, and the flag is already gone.
            return continuing &&
                   platform != null &&
                   Version.TryParse(runningPlatformVersion, out running) &&
                   Version.TryParse(platform.Version, out reviewed) &&
                   PlatformUpdatePolicy.CompareVersion(runningPlatformVersion, platform.Version) == 0;
        }

        public void Approve() {
            // A second call keeps the first snapshot, so later status changes never widen the
            // approved set.
            if (IsApproved) {
                return;
            }
            // Only pending or failed non-platform rows are approved. For example, A pending, B
            // skipped and platform pending give [A].
            ApprovedProductKeys = Items.Where(item => item.Key != "platform" &&
                                                       (item.Status == "pending" || item.Status == "failed"))
                                        .Select(item => item.Key)
                                        .ToList();
            IsApproved = true;
        }

        public void Validate(string accountId, string channel, DateTimeOffset now) {
            DateTimeOffset expires;
            Guid plan;
            // The first group covers identity, channel and expiry. For example, with now at 10:00
            // on day 1, ExpiresUtc must fall after that and no later than 10:00 on day 3.
            if (SchemaVersion != 1 ||
                !Guid.TryParseExact(PlanId, "N", out plan) ||
                string.IsNullOrWhiteSpace(accountId) ||
                Owner != ReleasePolicySnapshot.Hash(accountId) ||
                Channel != channel ||
                !CatalogChannels.IsSupported(Channel) ||
                PolicySha256.Length != 64 || PolicySha256.Any(c => !Uri.IsHexDigit(c)) ||
                !DateTimeOffset.TryParse(ExpiresUtc, out expires) ||
                expires <= now ||
                expires > now.AddDays(2) ||
                Items == null || Items.Count == 0 || Items.Count > 64 ||
                Items.Any(item => item == null) ||
                Items.Select(item => item.Key).Distinct(StringComparer.Ordinal).Count() != Items.Count) {
                throw new InvalidDataException("更新确认已过期或账号、通道已变化，请重新检查更新。");
            }
            // The approved set must be unique and a subset of the items without "platform". Once
            // approved, it must cover every non-platform row not skipped. Approved [A] with rows A
            // and C pending throws, because C is uncovered.
            if (ApprovedProductKeys == null ||
                ApprovedProductKeys.Count > 64 ||
                ApprovedProductKeys.Distinct(StringComparer.Ordinal).Count() != ApprovedProductKeys.Count ||
                (!IsApproved && ApprovedProductKeys.Count != 0) ||
                ApprovedProductKeys.Any(key => key == "platform" || !Items.Any(item => item.Key == key)) ||
                (IsApproved && Items.Any(item => item.Key != "platform" && item.Status != "skipped" && !ApprovedProductKeys.Contains(item.Key)))) {
                throw new InvalidDataException("更新批准的软件集合已变化，请重新检查更新。");
            }
            // A platform continuation is valid only on an approved intent whose platform row is
            // still updating.
            if (ContinueAfterPlatformRestart) {
                if (!IsApproved ||
                    !Items.Any(item => item.Key == "platform" && item.Status == "updating")) {
                    throw new InvalidDataException("更新续办记录不属于已确认的平台切换。");
                }
            }
            // A reboot wait must name an approved key whose row is still pending or updating.
            if (PrerequisiteRestartBootId == null ||
                PrerequisiteRestartBootId.Length > 64 ||
                (WaitingForSystemRestart &&
                 (!IsApproved ||
                  !ApprovedProductKeys.Contains(PrerequisiteRestartProductKey) ||
                  !Items.Any(item => item.Key == PrerequisiteRestartProductKey &&
                                     (item.Status == "pending" || item.Status == "updating"))))) {
                throw new InvalidDataException("系统组件重启续办记录不属于已批准的软件。");
            }
            foreach (var item in Items) {
                PlatformStateStore.SafeProductKey(item.Key);
                Version version;
                // Per-row checks: version parses, release id is 64 hex digits, route channel is
                // supported, status is one of five values, and text stays within its caps.
                // CurrentVersion and InstalledReleaseId are not checked here.
                if (!Version.TryParse(item.Version, out version) ||
                    item.ReleaseId.Length != 64 ||
                    item.ReleaseId.Any(c => !Uri.IsHexDigit(c)) ||
                    !CatalogChannels.IsSupported(item.RouteChannel) ||
                    !new[] { "pending", "updating", "updated", "failed", "skipped" }
                        .Contains(item.Status) ||
                    item.Name.Length > 200 ||
                    item.Detail.Length > 4000 ||
                    item.ReleaseNotes == null ||
                    item.ReleaseNotes.Count > 64 ||
                    item.ReleaseNotes.Any(note => note == null || note.Length > 4000)) {
                    throw new InvalidDataException("更新确认清单无效，请重新检查更新。");
                }
            }
        }
    }

    public sealed class UpdatePlanValidationException : InvalidOperationException {
        public UpdatePlanValidationException(string message) : base(message) {
        }
    }

    /// <summary>
    /// Defaults are empty strings and "pending", so a new row counts as unfinished work.
    /// </summary>
    public sealed class AllUpdatesItem {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string CurrentVersion { get; set; } = "";
        public string Version { get; set; } = "";
        public string ReleaseId { get; set; } = "";
        public string InstalledReleaseId { get; set; } = "";
        public string RouteChannel { get; set; } = "";
        public List<string> ReleaseNotes { get; set; } = new List<string>();
        public string Status { get; set; } = "pending";
        public string Detail { get; set; } = "";
    }

    public sealed class AllUpdatesIntentStore {
        private readonly string path;
        /// <summary>
        /// Binds the ciphertext to the file's full path; upper-casing makes case variants of one
        /// path agree, and a file moved elsewhere fails to unprotect.
        /// </summary>
        private byte[] Entropy => Encoding.UTF8.GetBytes(
            "OBLETIX.AllUpdatesIntent.v1|" + Path.GetFullPath(path).ToUpperInvariant());

        private static JavaScriptSerializer Json() {
            // Caps JSON size and nesting depth for both serialization and parsing.
            return new JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 12 };
        }

        public AllUpdatesIntentStore(string path) { this.path = Path.GetFullPath(path); }

        public bool Exists { get { return File.Exists(path); } }

        /// <summary>Stores a human's all-updates confirmation only.</summary>
        public void Save(AllUpdatesIntent value, string accountId, string channel, DateTimeOffset now) {
            // Validation runs before any write, and unapproved intents are refused, so a stored
            // file always carries an approval.
            value.Validate(accountId, channel, now);
            if (!value.IsApproved) {
                throw new InvalidDataException("尚未确认此更新清单，不能保存重启续办。");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits beside the target with a random suffix; it is written in
            // full and then swapped in by File.Replace or File.Move, so the target never holds
            // partial content.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temporary, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(Json().Serialize(value)), Entropy,
                    DataProtectionScope.CurrentUser));
                if (File.Exists(path)) {
                    File.Replace(temporary, path, null);
                } else {
                    File.Move(temporary, path);
                }
            } finally {
                // Removes the temporary file only when the write or swap threw; after a successful
                // swap it no longer exists.
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Expired records throw here rather than return null. The record is checked against its
        /// stored channel first, then against the caller's channel.
        /// </summary>
        public AllUpdatesIntent Read(string accountId, string channel, DateTimeOffset now) {
            AllUpdatesIntent intent = ReadForChannelValidation(accountId, now);
            intent?.Validate(accountId, channel, now);
            return intent;
        }

        /// <summary>
        /// Checks the record against its own stored channel, for callers that do not yet have a
        /// channel to compare.
        /// </summary>
        public AllUpdatesIntent ReadForChannelValidation(string accountId, DateTimeOffset now) {
            return ReadStoredIntent(accountId, now, false);
        }

        /// <summary>
        /// An expired record yields null instead of an exception; other faults still throw.
        /// </summary>
        public AllUpdatesIntent ReadForDiscovery(string accountId, string channel, DateTimeOffset now) {
            AllUpdatesIntent intent = ReadStoredIntent(accountId, now, true);
            intent?.Validate(accountId, channel, now);
            return intent;
        }

        private AllUpdatesIntent ReadStoredIntent(string accountId, DateTimeOffset now, bool discardExpired) {
            if (!File.Exists(path)) {
                return null;
            }
            // The size is checked before the file is read into memory.
            if (new FileInfo(path).Length > 1024 * 1024) {
                throw new InvalidDataException("更新确认记录过大。");
            }
            byte[] protectedJson = File.ReadAllBytes(path);
            // Uses CurrentUser scope, so another Windows account cannot decrypt the file and
            // Unprotect throws.
            byte[] json = ProtectedData.Unprotect(protectedJson, Entropy, DataProtectionScope.CurrentUser);
            var value = Json().Deserialize<AllUpdatesIntent>(Encoding.UTF8.GetString(json));
            if (value == null) {
                throw new InvalidDataException("更新确认记录无效。");
            }
            DateTimeOffset expires;
            // Only a parsable, past expiry is discarded; an unparsable one falls through to
            // Validate, which throws.
            if (discardExpired && DateTimeOffset.TryParse(value.ExpiresUtc, out expires) && expires <= now) {
                return null;
            }
            value.Validate(accountId, value.Channel, now);
            // Validate allows unapproved intents, so approval is enforced separately here.
            if (!value.IsApproved) {
                throw new InvalidDataException("更新记录没有有效的用户确认。");
            }
            return value;
        }

        public void Clear() {
            // Deletes only the intent file; the batch continuation files are removed by
            // ClearApprovedBatchContinuation.
            if (File.Exists(path)) {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Removes durable evidence for a human's "all updates" approval.
        /// Callers must only invoke this after the full batch finished, or
        /// after a failure that no automatic retry may relaunch.
        /// </summary>
        public void ClearApprovedBatchContinuation() {
            // Deletes two fixed-name files beside the intent file and leaves the intent file
            // itself in place.
            string directory = Path.GetDirectoryName(path);
            foreach (string name in new[] {
                "approved-update-batch-session.bin",
                "approved-update-batch-request.json"
            }) {
                string candidate = Path.Combine(directory, name);
                if (File.Exists(candidate)) {
                    File.Delete(candidate);
                }
            }
        }
    }
}
