/*
 * Pins the display and key rules of the model and common types: processed-row cell text, summary
 * row key equality, summary row ids, derived series names and the text shown for failure codes.
 * Rows are built by object initialiser and compared as exact strings, so any change in formatting
 * or key rules shows up here.
 */
using System;
using System.Collections.Generic;
using MelreTec.Common;
using MelreTec.Model;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// Rules of MelreTec.Common and MelreTec.Model that the summary, plot and export jobs rest on.
    /// Only classes without WPF fields are used (the summary group and summary row hold brushes).
    /// </summary>
    public class CommonModelTests
    {
        [Fact]
        public void ProcessedRowShowsValuesToFourSignificantDigitsAndTagsTheMaximum()
        {
            // 1234.5678 shows as 1235 and 0.5 as 0.5000, each four significant digits.
            // IsMaxViscosity is set before the text is read, and the expected viscosity text
            // begins with a space.
            var row = new MeasurementProcessedData { ShearRate_1_S = 1234.5678, Viscosity_mPa_S = 0.5 };
            row.IsMaxViscosity = true;

            Assert.Equal("1235", row.ShearRate_1_String);
            Assert.Equal(" 0.5000", row.Viscosity_mPa_S_String);
        }

        [Fact]
        public void SummaryRowKeysMatchRowsByTheirFactoryAndCollapseDuplicates()
        {
            var a = new GroupReference { JobID = "J", RunID = 2, ShearRate = 0.0, Viscosity = 5, Segment = 3 };
            var b = new GroupReference { JobID = "J", RunID = 2, ShearRate = -0.0, Viscosity = 5, Segment = 4 };

            // -0.0 and 0.0 are one key and hash alike; the segment only counts in the segment key.
            Assert.Equal(SummaryRowKey.RunShearViscosity(a), SummaryRowKey.RunShearViscosity(b));
            Assert.Equal(SummaryRowKey.RunShearViscosity(a).GetHashCode(), SummaryRowKey.RunShearViscosity(b).GetHashCode());
            Assert.NotEqual(SummaryRowKey.RunShearViscositySegment(a), SummaryRowKey.RunShearViscositySegment(b));
            // Keys of different factories never match, even for the same row.
            Assert.NotEqual(SummaryRowKey.Run(a), SummaryRowKey.RunShearViscosity(a));
            // Two rows of the same job and run collapse to one run key. A null sequence gives an
            // empty set rather than throwing.
            Assert.Single(new[] { a, b }.ToKeySet(SummaryRowKey.Run));
            Assert.Empty(((IEnumerable<GroupReference>)null).ToKeySet(SummaryRowKey.Run));
        }

        [Fact]
        public void SummaryRowIdsMarkAveragedRowsWithSegmentZero()
        {
            // A nonzero segment is kept and the last field becomes 0. With segment 0, the last
            // argument 9 is kept. Averaged ids list the segments sorted and joined by +.
            Assert.Equal("J|5|3|0", MeasurementSummaryData.BuildRowId("J", 5, 3, 9));
            Assert.Equal("J|5|0|9", MeasurementSummaryData.BuildRowId("J", 5, 0, 9));
            Assert.Equal("J|5|0|1+2+3", MeasurementSummaryData.BuildAveragedRowId("J", 5, new[] { 3, 1, 2 }));
        }

        [Fact]
        public void DerivedSeriesNamesCarryTheKindAndReferenceTags()
        {
            Assert.Equal("Mix (IF) (Ref)", SeriesNaming.BuildName("Mix", DerivedSeriesKind.Injectability, true));
            Assert.Equal("Mix (IV)", SeriesNaming.BuildName("Mix", DerivedSeriesKind.Intrinsic, false));
            Assert.Equal(" (WRM)", SeriesNaming.BuildName(null, DerivedSeriesKind.Wrm, false));
            Assert.Equal("WRM", SeriesNaming.KindCode(DerivedSeriesKind.Wrm));
            Assert.Null(SeriesNaming.KindCode(DerivedSeriesKind.None));

            // Tags are found regardless of case and in the long form Reference. IV without
            // parentheses is not a tag.
            Assert.True(SeriesNaming.ContainsReservedTag("Run (wrm) 2"));
            Assert.True(SeriesNaming.ContainsReservedTag("Sample (Reference)"));
            Assert.False(SeriesNaming.ContainsReservedTag("Run IV"));

            var taken = new HashSet<string> { "Run", "Run (2)" };
            // Run and Run (2) are taken, so the next free number is 3. A free name comes back
            // unchanged.
            Assert.Equal("Run (3)", SeriesNaming.UniqueBaseName("Run", taken.Contains));
            Assert.Equal("Other", SeriesNaming.UniqueBaseName("Other", taken.Contains));
        }

        [Fact]
        public void FailureCodesReadByInstrumentAndBlankTheDependentCells()
        {
            var unknown = new MeasurementProcessedData { Viscosity_mPa_S = -4, ShearRate_1_S = 0 };
            var microVisc = new MeasurementProcessedData { Viscosity_mPa_S = -4, IsMicroViscProSource = true };
            var unknownCode = new MeasurementProcessedData { Viscosity_mPa_S = -8.001 };
            var valid = new MeasurementProcessedData { Viscosity_mPa_S = 12, ShearRate_1_S = 0 };

            // −4 reads Skipped unless IsMicroViscProSource is set. An unrecognised code such as
            // −8.001 reads Invalid value.
            Assert.Equal("Skipped", unknown.ViscosityFailureText);
            Assert.Equal("Invalid value", microVisc.ViscosityFailureText);
            Assert.Equal("Invalid value", unknownCode.ViscosityFailureText);
            Assert.Equal("", valid.ViscosityFailureText);
            // A zero shear rate is "no value" only beside a failed viscosity.
            Assert.Equal("–", unknown.ShearRateCellText);
            Assert.Equal("0.0000", valid.ShearRateCellText);
            Assert.Equal(DataState.Default, valid.State);
        }
    }
}
