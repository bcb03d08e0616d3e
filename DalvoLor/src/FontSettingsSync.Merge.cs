using System.Collections.Generic;

namespace DalvoLor
{
    internal sealed partial class FontSettingsSync
    {
        /// <summary>
        /// Both results of one merge: the settings for the local import (with a preview, as
        /// FontSettingsSnapshot.Validate requires) and the canonical JSON for the cloud side.
        /// </summary>
        internal sealed class PreparedMerge
        {
            internal Dictionary<string, object> LocalSettings;
            internal string CloudSettingsJson = "";
        }

        /// <summary>
        /// Merges local and cloud settings by the rules of FontSettingsSnapshot.Append, so nothing
        /// is ever removed: a side keeps its own categories and ids, a category of the other side
        /// with the same name maps onto the existing one, the others are added, and font
        /// assignments are joined. The local result is the local settings with every cloud
        /// appended in order; the cloud result is the clouds appended onto the first one, then the
        /// local settings. Both get one preview: the local one unless cloudPreviewFirst is set,
        /// the other side's when that one is missing, and the default (empty text, size 28) when
        /// neither has one.
        /// </summary>
        internal static PreparedMerge MergeAll(object localSettings, Dictionary<string, object>[] cloudSettings, bool cloudPreviewFirst)
        {
            var given = FontSettingsSnapshot.Object(localSettings);
            var local = FontSettingsSnapshot.WithoutPreview(given);
            object localPreview = given.TryGetValue("preview", out object ownPreview) ? FontSettingsSnapshot.Preview(ownPreview) : null;
            object cloudPreview = null;
            foreach (var cloud in cloudSettings)
                if (cloudPreview == null && cloud.TryGetValue("preview", out object value)) cloudPreview = FontSettingsSnapshot.Preview(value);
            object preview = (cloudPreviewFirst ? cloudPreview ?? localPreview : localPreview ?? cloudPreview)
                ?? new Dictionary<string, object> { { "text", "" }, { "size", 28 } };
            var merged = local;
            Dictionary<string, object> cloudMerged = null;
            foreach (var cloud in cloudSettings)
            {
                var incoming = FontSettingsSnapshot.WithPreview(FontSettingsSnapshot.WithoutPreview(cloud), preview);
                merged = FontSettingsSnapshot.Append(merged, incoming);
                cloudMerged = cloudMerged == null ? FontSettingsSnapshot.WithoutPreview(incoming) : FontSettingsSnapshot.Append(cloudMerged, incoming);
            }
            cloudMerged = cloudMerged == null ? local : FontSettingsSnapshot.Append(cloudMerged, FontSettingsSnapshot.WithPreview(local, preview));
            return new PreparedMerge
            {
                LocalSettings = FontSettingsSnapshot.WithPreview(merged, preview),
                CloudSettingsJson = FontSettingsSnapshot.Serialize(FontSettingsSnapshot.WithPreview(cloudMerged, preview))
            };
        }

        /// <summary>
        /// True when both settings hold the same categories and font assignments; the preview is
        /// not sync data and key order does not matter.
        /// </summary>
        internal static bool HasSameSyncData(object left, object right)
        {
            return FontSettingsSnapshot.Same(
                FontSettingsSnapshot.WithoutPreview(FontSettingsSnapshot.Object(left)),
                FontSettingsSnapshot.WithoutPreview(FontSettingsSnapshot.Object(right)));
        }
    }
}
