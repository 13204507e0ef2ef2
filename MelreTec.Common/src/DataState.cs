namespace MelreTec.Common
{
    /// <summary>
    /// State of a processed or summary row. Default is 0, so a row that is never given a state
    /// counts as checked.
    /// </summary>
    public enum DataState
    {
        /// <summary>Checked in the measurement grid.</summary>
        Default,
        /// <summary>Unchecked in the measurement grid.</summary>
        StateLess,
        /// <summary>Checked by the user's own selection.</summary>
        CustomSelected,
        /// <summary>Summary row in the selected series.</summary>
        Highlight,
        /// <summary>Summary row not in the selected series.</summary>
        Normal,
        /// <summary>Processed row built from a loaded summary row.</summary>
        Loaded,
        /// <summary>Summary row as built.</summary>
        Ready,
        /// <summary>Row entered by hand and accepted.</summary>
        Completed,
        /// <summary>Temperature out of the specified tolerance.</summary>
        CVOutOfToleranceMinimum,
        /// <summary>Measurement skipped because of overpressure.</summary>
        SampleExpanding,
        /// <summary>Failed segment.</summary>
        FAIL,
        /// <summary>Segment flagged by the ping check.</summary>
        PING_SET,
        /// <summary>Priming segment.</summary>
        PRIME_SET
    }
}
