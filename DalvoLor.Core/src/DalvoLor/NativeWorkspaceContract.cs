/*
 * Checks a JSON message from the native page before any action runs, and hands back the parsed
 * dictionary when it passes. The message is parsed once, and a small helper reads each string
 * field. Common rules apply to every message first: the size, the key count, the action name,
 * requestId and the expected account. Then each action family adds its own checks, and the
 * organizer and font-settings actions are sent to their own contracts. A bad shape throws
 * InvalidDataException, while a sign-in or account mismatch throws UnauthorizedAccessException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>Validates the complete message accepted by the bounded native forwarder.</summary>
    public static class NativeWorkspaceContract
    {
        /// <summary>
        /// Ordinal comparison, so an action name differing only in case is rejected.
        /// </summary>
        private static readonly HashSet<string> Actions = new HashSet<string>(StringComparer.Ordinal)
        {
            "refresh", "open", "primary", "enable", "resolve-install", "clean-data", "repair", "uninstall",
            "rollback", "shortcut", "logs", "theme", "preference", "browse-location", "check-platform-update",
            "update-platform-now", "update-platform-next-start", "check-all-updates", "apply-all-updates",
            "account-refresh", "account-auth", "account-logout", "account-send-email-code",
            "account-send-password-reset-code", "account-password-reset-email", "account-qq-login",
            "account-password-reset-qq", "account-redeem", "copy-invite-code", "online-photo",
            "feedback", "notice-action", "install-coreldraw", "account-advanced", "copy-invite-website",
            "account-membership", "account-seats", "account-ledger", "invite-history", "refresh-home",
            "copy-activity-link", "native-feedback", "payment", "native-organizer", "native-font-settings",
            "account-security-load", "account-security-password", "account-security-email-code",
            "account-security-email", "account-security-qq-bind", "account-security-delete",
            "account-security-cancel"
        };

        /// <summary>
        /// Gets its result by failing fast: each check either throws or falls through, and only a
        /// message that passes every check reaches the final return. currentAccountId is the
        /// signed-in account, or null or empty when signed out.
        /// </summary>
        public static Dictionary<string, object> Parse(string body, string currentAccountId)
        {
            // The same cap is given to the serializer below. RecursionLimit 8 limits nesting
            // depth, which the organizer patch needs to reach sources.<name>.<setting>.
            if (string.IsNullOrEmpty(body) || body.Length > NativeOrganizerContract.MaximumBodyCharacters)
            {
                throw new InvalidDataException("操作参数长度无效。");
            }
            // Capping MaxJsonLength at the same limit means the serializer itself also refuses
            // oversized input. Malformed JSON or nesting deeper than 8 surfaces as the
            // serializer's own exception, not as one of the InvalidDataException cases below.
            var serializer = new JavaScriptSerializer { MaxJsonLength = NativeOrganizerContract.MaximumBodyCharacters, RecursionLimit = 8 };
            // JavaScriptSerializer turns whole numbers that fit into an int, other numbers into
            // wider numeric types, true and false into bool, and nested objects into dictionaries.
            // The int and bool type tests below depend on this.
            var value = serializer.Deserialize<Dictionary<string, object>>(body);
            // Reads a key as a string, giving "" when the key is missing or holds a non-string.
            // For example, a numeric requestId reads as "" and so fails the Guid check.
            Func<string, string> text = key => value != null && value.TryGetValue(key, out object item) && item is string result ? result : "";
            // More than 20 top-level keys is refused no matter which action is named.
            if (value == null || value.Count > 20 || !Actions.Contains(text("action")) ||
                !Guid.TryParseExact(text("requestId"), "N", out _))
            {
                throw new InvalidDataException("软件中心操作不兼容。");
            }
            // When signed out the current id is null, but a missing expectedAccountId reads as "",
            // so a message never matches a signed-out session here.
            if (text("expectedAccountId") != currentAccountId)
            {
                // This runs before any per-action rule, so a message sent for a previous account
                // is refused whatever it asks for.
                throw new UnauthorizedAccessException("账号已切换，请刷新后重试。");
            }
            // Only organizer messages may use the full 131072 characters; every other action is
            // capped at 32768.
            if (text("action") == "native-organizer")
            {
                NativeOrganizerContract.Validate(value, currentAccountId);
            }
            else if (body.Length > 32768)
            {
                throw new InvalidDataException("操作参数长度无效。");
            }
            if (text("action") == "native-font-settings")
            {
                NativeFontSettingsContract.Validate(value, currentAccountId);
            }
            // apply-all-updates must name the plan it was built from as a 32-hex-digit Guid with
            // no hyphens, the "N" format.
            if (text("action") == "apply-all-updates" && !Guid.TryParseExact(text("planId"), "N", out _))
            {
                throw new InvalidDataException("更新清单已变化，请重新检查更新。");
            }
            if (text("action").StartsWith("account-security-", StringComparison.Ordinal))
            {
                // The sign-in check comes before the request-id checks, so a signed-out user gets
                // the sign-in error rather than a format error.
                if (string.IsNullOrEmpty(currentAccountId)) throw new UnauthorizedAccessException("请先登录晨帆平台。");
                // securityEpoch must deserialize as an int; a negative or fractional number is
                // refused.
                if (!Guid.TryParseExact(text("securityRequestId"), "N", out _) ||
                    !value.TryGetValue("securityEpoch", out object securityEpoch) || !(securityEpoch is int epoch) || epoch < 0)
                {
                    throw new InvalidDataException("账号安全请求编号无效。");
                }
                foreach (string key in new[] { "currentPassword", "password", "email", "code", "confirmation" })
                {
                    // A missing field passes. A present field must be a string no longer than 254
                    // characters for email and 128 for the others, so a 129-character password is
                    // refused.
                    if (value.TryGetValue(key, out object field) && (!(field is string) || text(key).Length > (key == "email" ? 254 : 128)))
                    {
                        throw new InvalidDataException("账号安全字段格式无效。");
                    }
                }
            }
            if (text("action") == "payment")
            {
                if (string.IsNullOrEmpty(currentAccountId)) throw new UnauthorizedAccessException("请先登录晨帆平台。");
                // products and active need only a valid paymentRequestId. order, create and
                // open-alipay add their own checks below.
                if (!Guid.TryParseExact(text("paymentRequestId"), "N", out _) ||
                    !new[] { "products", "active", "order", "create", "open-alipay" }.Contains(text("operation")))
                {
                    throw new InvalidDataException("支付请求无效。");
                }
                // Example shape: YGY, then 14 digits, then 12 uppercase letters or digits, 29
                // characters in all.
                if (text("operation") == "order" &&
                    !System.Text.RegularExpressions.Regex.IsMatch(text("orderNo"), @"\AYGY\d{14}[A-Z0-9]{12}\z"))
                {
                    throw new InvalidDataException("订单编号无效。");
                }
                if (text("operation") == "create")
                {
                    // Amounts are in fen. 100 to 1000000 is 1 to 10000 yuan, and a multiple of 10
                    // allows at most one decimal place in yuan, e.g. 1230 is 12.3 yuan.
                    if (text("productCode") != "ai_credits_custom" ||
                        !new[] { "alipay", "wechat" }.Contains(text("provider")) ||
                        !value.TryGetValue("confirmed", out object confirmed) ||
                        !(confirmed is bool isConfirmed) || !isConfirmed ||
                        !value.TryGetValue("amountFen", out object amountValue) ||
                        !(amountValue is int amount) || amount < 100 || amount > 1000000 || amount % 10 != 0)
                    {
                        throw new InvalidDataException("请确认 1 至 10000 元的充值金额，最多一位小数。");
                    }
                }
                // Only the length of the URL is checked here, from 1 to 16000 characters.
                if (text("operation") == "open-alipay" && (text("url").Length == 0 || text("url").Length > 16000))
                {
                    throw new InvalidDataException("支付宝支付链接无效。");
                }
            }
            if (new[] { "account-auth", "account-send-email-code", "account-send-password-reset-code",
                    "account-password-reset-email", "account-qq-login", "account-password-reset-qq" }
                .Contains(text("action")))
            {
                // All six sign-in actions share authRequestId. Their fields are checked only for
                // type below, not for length.
                if (!Guid.TryParseExact(text("authRequestId"), "N", out _))
                {
                    throw new InvalidDataException("登录请求编号无效。");
                }
                if (text("action") == "account-auth" && !new[] { "login", "register" }.Contains(text("mode")))
                {
                    throw new InvalidDataException("登录方式无效。");
                }
                // Any of these fields may be absent, but one sent as a number, bool or object is
                // refused.
                foreach (var field in new[] { "username", "password", "email", "emailVerificationCode", "inviteCode", "code" })
                {
                    if (value.TryGetValue(field, out object item) && !(item is string))
                    {
                        throw new InvalidDataException("登录字段格式无效。");
                    }
                }
            }
            if (text("action") == "native-feedback")
            {
                string feedbackOperation = text("operation");
                // productKey is 1 to 80 characters. It starts with a lowercase letter or digit,
                // followed by lowercase letters, digits or hyphens, so "a-b" passes and "-ab" does
                // not. \A and \z stop a trailing newline from slipping through.
                if (!new[] { "read", "save", "add", "remove", "submit" }.Contains(feedbackOperation) ||
                    !Guid.TryParseExact(text("feedbackRequestId"), "N", out _) ||
                    !System.Text.RegularExpressions.Regex.IsMatch(text("productKey"), @"\A[a-z0-9][a-z0-9-]{0,79}\z"))
                {
                    throw new InvalidDataException("反馈请求无效。");
                }
                if (feedbackOperation == "save" || feedbackOperation == "submit")
                {
                    // save and submit must carry all three draft fields with the right types.
                    // includeDiagnostics may be true or false, and only its type is tested.
                    if (!value.TryGetValue("description", out object description) || !(description is string) ||
                        !value.TryGetValue("contact", out object contact) || !(contact is string) ||
                        text("description").Length > 4000 || text("contact").Length > 120 ||
                        !value.TryGetValue("includeDiagnostics", out object diag) || !(diag is bool))
                    {
                        throw new InvalidDataException("反馈草稿字段无效。");
                    }
                }
                // save accepts a blank description and works signed out. submit needs both a
                // sign-in and a description that is not just whitespace.
                if (feedbackOperation == "submit" &&
                    (string.IsNullOrEmpty(currentAccountId) || string.IsNullOrWhiteSpace(text("description"))))
                {
                    throw new InvalidDataException("请登录并填写问题描述。");
                }
                // add needs a Guid inputId. name may be absent, and when present it is capped at
                // 200 characters.
                if (feedbackOperation == "add" &&
                    (!Guid.TryParseExact(text("inputId"), "N", out _) || text("name").Length > 200))
                {
                    throw new InvalidDataException("反馈截图编号无效。");
                }
                if (feedbackOperation == "remove" && !Guid.TryParseExact(text("id"), "N", out _))
                {
                    throw new InvalidDataException("反馈截图编号无效。");
                }
            }
            if (text("action") == "invite-history")
            {
                if (string.IsNullOrEmpty(currentAccountId)) throw new UnauthorizedAccessException("请先登录后查看邀请记录。");
                // offset must be an int from 0 to 100000 inclusive. A value such as 100001, or one
                // too large to become an int, is refused.
                if (!Guid.TryParseExact(text("historyRequestId"), "N", out _) ||
                    !value.TryGetValue("offset", out object inviteOffset) || !(inviteOffset is int offset) || offset < 0 || offset > 100000)
                {
                    throw new InvalidDataException("邀请记录分页参数无效。");
                }
            }
            // Both confirmedFinal and confirmed must be the literal true; truthy values such as 1
            // or "true" fail the bool test.
            if (text("action") == "clean-data" && (!value.TryGetValue("confirmedFinal", out object firstConfirm) ||
                !(firstConfirm is bool first) || !first || !value.TryGetValue("confirmed", out object confirm) ||
                !(confirm is bool explicitConfirm) || !explicitConfirm))
            {
                throw new InvalidDataException("清理数据需要两次明确确认。");
            }
            // These three actions need only one confirmation, the literal true in confirmed.
            if (new[] { "uninstall", "rollback", "account-logout" }.Contains(text("action")) &&
                (!value.TryGetValue("confirmed", out object actionConfirm) || !(actionConfirm is bool actionConfirmed) || !actionConfirmed))
            {
                throw new InvalidDataException("请先确认此操作。");
            }
            // Read for every message, but only tested when the action is account-seats.
            string seatAction = text("seatAction");
            if (text("action") == "account-seats" && !new[] { "read", "purchase", "kick" }.Contains(seatAction))
            {
                throw new InvalidDataException("在线设备操作无效。");
            }
            // Reading the seat list needs no confirmation, but purchase, kick and every membership
            // change need a signed-in account, confirmation and a transactionId.
            if (text("action") == "account-membership" || (text("action") == "account-seats" && seatAction != "read"))
            {
                // Signed-out and unconfirmed requests share one message here, unlike the
                // UnauthorizedAccessException used for other sign-in checks.
                if (string.IsNullOrEmpty(currentAccountId) || !value.TryGetValue("confirmed", out object accountConfirm) || !(accountConfirm is bool confirmedAccountWrite) || !confirmedAccountWrite)
                {
                    throw new InvalidDataException("请登录并确认此账号操作。");
                }
                if (!Guid.TryParseExact(text("transactionId"), "N", out _))
                {
                    throw new InvalidDataException("交易编号无效。");
                }
                if (text("action") == "account-membership" && text("period") != "month" && text("period") != "year" && text("period") != "lifetime")
                {
                    throw new InvalidDataException("会员周期无效。");
                }
                // The price the page showed must come back as a non-negative int: credits for
                // membership, amount for a seat purchase.
                string expectedKey = text("action") == "account-membership" ? "expectedCredits" : "expectedAmount";
                // A seat kick needs no price, so the check runs only for membership and seat
                // purchase. For example, an expectedAmount of 0 passes and -1 is refused.
                if ((text("action") == "account-membership" || seatAction == "purchase") &&
                    (!value.TryGetValue(expectedKey, out object expectedValue) || !(expectedValue is int expected) || expected < 0))
                {
                    throw new InvalidDataException("请先读取服务器价格。");
                }
                // deviceId must be 1 to 256 characters and not all whitespace. Its format is not
                // checked further.
                if (seatAction == "kick" && (string.IsNullOrWhiteSpace(text("deviceId")) || text("deviceId").Length > 256))
                {
                    throw new InvalidDataException("请选择要退出登录的电脑。");
                }
            }
            // Returns the same dictionary that was parsed, unchanged, including any keys that no
            // check looked at.
            return value;
        }
    }
}
