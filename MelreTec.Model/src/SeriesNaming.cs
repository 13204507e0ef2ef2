using System;
using System.Linq;

namespace MelreTec.Model
{
    /// <summary>
    /// Names the derived series the same way everywhere by having each one end in a kind tag:
    /// ` (WRM)`, ` (IF)`, ` (IV)`, with ` (Ref)` added on a reference. The parent's name is kept
    /// as it is, so the parent and its derived series read as one related name.
    /// </summary>
    public static class SeriesNaming
    {
        /// <summary>
        /// Each tag starts with a space so BuildName can append it directly. BaseNameOf strips
        /// exactly this text, so names saved with the old tags stop being recognised if a tag
        /// changes.
        /// </summary>
        public const string WrmTag = " (WRM)";
        public const string InjectabilityTag = " (IF)";
        public const string IntrinsicTag = " (IV)";
        public const string ReferenceTag = " (Ref)";

        // The tags treated as reserved: no run may be named to collide with one — a user-typed
        // paren form such as "(WRM)" would look like a derived series.
        private static readonly string[] ReservedTags = new[]
            { WrmTag, InjectabilityTag, IntrinsicTag, ReferenceTag }
                .Select(tag => tag.Trim())
                .Append("(Reference)")
                .ToArray();

        /// <summary>The curve kind's tag, or empty for a base series.</summary>
        public static string KindTag(DerivedSeriesKind kind) => kind switch
        {
            DerivedSeriesKind.Wrm => WrmTag,
            DerivedSeriesKind.Injectability => InjectabilityTag,
            DerivedSeriesKind.Intrinsic => IntrinsicTag,
            _ => string.Empty
        };

        /// <summary>The kind's bare code (WRM, IF, IV), or null for a base series.</summary>
        public static string? KindCode(DerivedSeriesKind kind)
        {
            var tag = KindTag(kind);
            // Trimming spaces and parentheses from both ends turns " (WRM)" into "WRM". A base
            // series has an empty tag, which gives null.
            return tag.Length == 0 ? null : tag.Trim(' ', '(', ')');
        }

        /// <summary>The kind's plain-English label, or null for a base series.</summary>
        public static string? KindLabel(DerivedSeriesKind kind) => kind switch
        {
            DerivedSeriesKind.Wrm => "WRM correction",
            DerivedSeriesKind.Injectability => "Injection force",
            DerivedSeriesKind.Intrinsic => "Intrinsic viscosity",
            _ => null
        };

        /// <summary>The displayed name: the base name, then the kind tag and the reference tag.</summary>
        public static string BuildName(string? baseName, DerivedSeriesKind kind, bool isReference)
            => (baseName ?? string.Empty) + KindTag(kind) + (isReference ? ReferenceTag : string.Empty);

        /// <summary>The naming suffix of a series group: its kind tag plus the reference tag.</summary>
        public static string TagFor(MeasurementSummaryGroupData group)
            => KindTag(group.DerivedKind) + (group.IsReference ? ReferenceTag : string.Empty);

        /// <summary>
        /// The group's name with its naming suffix removed — the part to match against user input.
        /// Only the group's own suffix is compared, case-sensitively and at the end of the name;
        /// a name that does not end in exactly that suffix is never trimmed.
        /// </summary>
        public static string BaseNameOf(MeasurementSummaryGroupData group)
        {
            // A null GroupName is treated as empty.
            var name = group.GroupName ?? string.Empty;
            // The whole suffix must match. A reference IF series named "Mix (IF) (Ref)" gives
            // "Mix". If the same group were named "Mix (IF)", it would be returned unchanged.
            var tag = TagFor(group);
            return tag.Length > 0 && name.EndsWith(tag, System.StringComparison.Ordinal)
                ? name[..^tag.Length]
                : name;
        }

        /// <summary>True when the name types in a tag this project reserves (see ReservedTags).</summary>
        public static bool ContainsReservedTag(string? name)
            => name != null && ReservedTags.Any(tag => name.IndexOf(tag, System.StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// The first free base name among ` base`, ` base (2)`, ` base (3)`, ...
        /// </summary>
        public static string UniqueBaseName(string baseName, Func<string, bool> isTaken)
        {
            // A free name is returned unchanged. Numbering starts at 2, never 1. The loop has no
            // bound and ends only when isTaken returns false.
            if (!isTaken(baseName)) return baseName;
            for (var i = 2; ; i++)
            {
                // If "Run" and "Run (2)" are taken, the result is "Run (3)".
                var candidate = $"{baseName} ({i})";
                if (!isTaken(candidate)) return candidate;
            }
        }
    }
}
