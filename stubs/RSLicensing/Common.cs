// Stand-in for the common types of the maker's licensing library (RSLicensing.Common), which is
// not available here: the run types, the product types and the data a serial key carries.
namespace RSLicensing.Common
{
    /// <summary>
    /// How the program may run, as the licence check reports it. An expired licence is the
    /// not-authorised state (the licence service answers Expired on every failed check); Expired
    /// is declared first so that the value reads "Expired".
    /// </summary>
    public enum RunTypes
    {
        unknown,
        Expired,
        NotAuthorized = Expired,
        subscription,
        Full
    }

    /// <summary>
    /// The products a serial key can be made for.
    /// </summary>
    public enum ProductTypes
    {
        Clariti
    }

    /// <summary>
    /// What a valid serial key grants.
    /// </summary>
    public class KeyData
    {
        public int DurationMonths { get; set; }
    }
}
