/*
 * Data types for an approved update batch: the approval (policy hash, channel, updater version,
 * products and platform approval), the bootstrap that carries it with a session and secret, the
 * request and response messages, and the state of the host and worker. Approval's Fingerprint uses
 * one of two hashes, picked by ApprovedUpdateBatch.UsesCanonicalRoutes.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public sealed class ApprovedBatchProduct
    {
        public string Key { get; set; } = "";
        public string ReleaseId { get; set; } = "";
        public string Edition { get; set; } = "";
        public string Channel { get; set; } = "";
        /// <summary>
        /// Per-product route hash; whether routes are canonical decides how the approval
        /// fingerprint is computed.
        /// </summary>
        public string RouteHash { get; set; } = "";
    }

    public sealed class ApprovedBatchApproval
    {
        public string PolicySha256 { get; set; } = "";
        public string Channel { get; set; } = "";
        public string UpdaterVersion { get; set; } = "";
        public List<ApprovedBatchProduct> Products { get; set; } = new List<ApprovedBatchProduct>();
        public bool PlatformApproved { get; set; }
        public string PlatformSha256 { get; set; } = "";

        /// <summary>
        /// Keeps Fingerprint out of JavaScriptSerializer output. Without it, serializing the
        /// approval inside this getter would read Fingerprint again and recurse without end.
        /// </summary>
        [ScriptIgnore]
        public string Fingerprint
        {
            get
            {
                // Approvals without canonical routes hash the JSON serialization of the whole
                // object; the others use ApprovedUpdateBatch.CanonicalHash.
                if (!ApprovedUpdateBatch.UsesCanonicalRoutes(this))
                    return ReleasePolicySnapshot.Hash(ApprovedUpdateBatch.Json.Serialize(this));
                return ApprovedUpdateBatch.CanonicalHash(this);
            }
        }
    }

    public sealed class ApprovedBatchBootstrap
    {
        public string SessionId { get; set; } = "";
        public string Secret { get; set; } = "";
        public string ExpiresUtc { get; set; } = "";
        public string PolicyPath { get; set; } = "";
        public string AccessRevision { get; set; } = "";
        public bool SupportsNestedMachineSessions { get; set; }
        public ApprovedBatchApproval Approval { get; set; } = new ApprovedBatchApproval();
    }

    public sealed class ApprovedBatchRequest
    {
        public string RequestId { get; set; } = "";
        public string Secret { get; set; } = "";
        /// <summary>
        /// Carries an approval fingerprint, in the same text form as
        /// ApprovedBatchApproval.Fingerprint.
        /// </summary>
        public string ApprovalFingerprint { get; set; } = "";
        public string Operation { get; set; } = "";
        public string ProductKey { get; set; } = "";
        public string Edition { get; set; } = "";
        public string ItemId { get; set; } = "";
    }

    public sealed class ApprovedBatchResponse
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public int ExitCode { get; set; }
    }

    public sealed class ApprovedBatchHostState
    {
        public int Session { get; set; }
        public int InitialCallerPid { get; set; }
        /// <summary>
        /// Paired with InitialCallerPid, presumably so the caller process can be recognized if its
        /// ID is reused; the value's units are not set here.
        /// </summary>
        public long InitialCallerCreated { get; set; }
        public ApprovedBatchBootstrap Bootstrap { get; set; } = new ApprovedBatchBootstrap();
        public string InstallationRoot { get; set; } = "";
        public string UserRoot { get; set; } = "";
        public string UserSid { get; set; } = "";
        public string PolicyEnvelope { get; set; } = "";
        public string PlatformHash { get; set; } = "";
    }

    public sealed class ApprovedBatchWorker
    {
        public SystemPrerequisiteRequirement Prerequisite { get; set; }
        public string InstallationRoot { get; set; } = "";
        public string[] Arguments { get; set; } = Array.Empty<string>();
        public string PolicyEnvelope { get; set; } = "";
    }
}
