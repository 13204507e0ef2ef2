using System.Collections.Generic;
using System.Linq;

namespace MelreTec.Model
{
    /// <summary>
    /// Family lookups match groups by SeriesId and ParentId. A family is one level deep: a root and
    /// its direct children only.
    /// </summary>
    public static class SeriesFamily
    {
        /// <summary>The parent of a child series group, or null if it is a base series.</summary>
        public static MeasurementSummaryGroupData? ParentOf(
            this IEnumerable<MeasurementSummaryGroupData> groups,
            MeasurementSummaryGroupData? child)
            => groups.FindById(child?.ParentId);

        /// <summary>The root plus its direct children, in tree order.</summary>
        public static List<MeasurementSummaryGroupData> FamilyOf(
            this IEnumerable<MeasurementSummaryGroupData> groups,
            MeasurementSummaryGroupData root)
            => groups.ChildrenOf(root).Prepend(root).ToList();

        /// <summary>The direct children of a series group.</summary>
        public static IEnumerable<MeasurementSummaryGroupData> ChildrenOf(
            this IEnumerable<MeasurementSummaryGroupData> groups,
            MeasurementSummaryGroupData? parent)
        {
            // A parent without a SeriesId returns nothing. Otherwise it would match every group
            // whose ParentId is null, which means every base series.
            if (groups == null || parent?.SeriesId == null) return Enumerable.Empty<MeasurementSummaryGroupData>();
            return groups.Where(g => g.ParentId == parent.SeriesId);
        }

        /// <summary>The child of a series group that carries a given curve kind, or null.</summary>
        public static MeasurementSummaryGroupData? ChildOfKind(
            this IEnumerable<MeasurementSummaryGroupData> groups,
            MeasurementSummaryGroupData parent,
            DerivedSeriesKind kind)
            => groups.ChildrenOf(parent).FirstOrDefault(g => g.DerivedKind == kind);

        /// <summary>The series group with a given stable SeriesId, or null.</summary>
        public static MeasurementSummaryGroupData? FindById(
            this IEnumerable<MeasurementSummaryGroupData> groups,
            string? seriesId)
        {
            // A null id returns null instead of matching groups that have no SeriesId. This is why
            // ParentOf returns null for a base series.
            if (groups == null || seriesId == null) return null;
            return groups.FirstOrDefault(g => g.SeriesId == seriesId);
        }

        // --------------------------------------------------------------------
        // Tree-position helpers (anchor new series groups after an existing one)
        // --------------------------------------------------------------------

        /// <summary>The largest position of a group's family — where to anchor its children.</summary>
        public static int LastIndexOfFamily(
            this IList<MeasurementSummaryGroupData> groups,
            MeasurementSummaryGroupData root)
            => groups.FamilyOf(root).Max(member => groups.IndexOf(member));

        /// <summary>
        /// Tree order: each base series group followed by its derived series, preserving the
        /// current relative order. Groups not placed that way are appended at the end.
        /// </summary>
        public static List<MeasurementSummaryGroupData> InTreeOrder(this List<MeasurementSummaryGroupData> groups)
        {
            var ordered = new List<MeasurementSummaryGroupData>();
            // Roots are groups whose parent is not found. This includes groups whose ParentId
            // points to no group in the list.
            foreach (var root in groups.Where(g => groups.ParentOf(g) == null))
            {
                ordered.AddRange(groups.FamilyOf(root));
            }
            // Groups left unplaced, such as children of children, keep their original relative
            // order at the end. No group appears twice.
            ordered.AddRange(groups.Where(g => !ordered.Contains(g)).ToList());
            return ordered;
        }
    }
}
