using System;
using System.Collections.Generic;
using System.Globalization;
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
            var row = new MeasurementProcessedData { ShearRate_1_S = 1234.5678, Viscosity_mPa_S = 0.5 };
            row.IsMaxViscosity = true;

            Assert.Equal("1235", row.ShearRate_1_String);
            Assert.Equal(" 0.5000", row.Viscosity_mPa_S_String);
        }

        [Theory]
        [InlineData(0.5, 3, "0.500")]
        [InlineData(1.2E-05, 4, "0.00001200")]
        [InlineData(-0.000012345, 2, "-0.000012")]
        [InlineData(99999.9, 3, "100000")]
        [InlineData(1E+30, 4, "1E+30")]
        [InlineData(double.NaN, 4, "NaN")]
        [InlineData(double.NegativeInfinity, 4, "-∞")]
        public void SignificantDigitTextPadsRoundsAndKeepsOutOfRangeValues(double value, int digits, string expected)
        {
            Assert.Equal(expected, value.ToSignificantDigits(digits));
        }

        [Theory]
        [InlineData(1234.5678, 4, 1235)]
        [InlineData(0.000123456, 3, 0.000123)]
        [InlineData(-98.76, 2, -99)]
        [InlineData(0.0, 4, 0.0)]
        public void RoundingToSignificantDigitsGivesTheNearestDouble(double value, int digits, double expected)
        {
            Assert.Equal(expected, value.RoundToSignificantDigits(digits));
            Assert.True(double.IsNaN(double.NaN.RoundToSignificantDigits(4)));
        }

        [Fact]
        public void PowerOfTenTextReadsBackAsTheNumberForTheReport()
        {
            string text = 0.0025m.FormatAs10Power();

            Assert.Equal("2.5E-3", text);
            Assert.Equal(0.0025, double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
            Assert.Equal("1.235E+3", 1234.5m.FormatAs10Power());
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
            Assert.Single(new[] { a, b }.ToKeySet(SummaryRowKey.Run));
            Assert.Empty(((IEnumerable<GroupReference>)null).ToKeySet(SummaryRowKey.Run));
        }

        [Fact]
        public void SummaryRowIdsMarkAveragedRowsWithSegmentZero()
        {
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

            Assert.True(SeriesNaming.ContainsReservedTag("Run (wrm) 2"));
            Assert.True(SeriesNaming.ContainsReservedTag("Sample (Reference)"));
            Assert.False(SeriesNaming.ContainsReservedTag("Run IV"));

            var taken = new HashSet<string> { "Run", "Run (2)" };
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
