/*
 * Exposes each DSDateNames member as a string field, built once from that member's ToString when
 * the class is first used. Callers can pass these fields to DSDateType.Literal instead of writing
 * the literal text themselves, as the sample in ExtensionUtils does with StartDateOfQuarter.
 */
namespace Zalvizo.DswsApi
{
    public static class DSDateLiterals
    {
        /// <summary>
        /// These are static readonly rather than const because ToString is a runtime call. Each
        /// value is fixed once type initialization has run.
        /// </summary>
        public static readonly string BaseDate = DSDateNames.BDATE.ToString();
        public static readonly string StartDateOfWeek = DSDateNames.SWDATE.ToString();
        public static readonly string StartDateOfQuarter = DSDateNames.SQDATE.ToString();
        public static readonly string StartDateOfYear = DSDateNames.SYDATE.ToString();
        public static readonly string Time = DSDateNames.TIME.ToString();
        public static readonly string LatestDate = DSDateNames.LATESTDATE.ToString();
        public static readonly string DefaultDate = DSDateNames.DEFAULTDATE.ToString();
        public static readonly string Today = DSDateNames.TODAY.ToString();
        public static readonly string YearToEnd = DSDateNames.YRE.ToString();
        public static readonly string MonthToEnd = DSDateNames.MTE.ToString();
        public static readonly string QuarterToEnd = DSDateNames.QTE.ToString();
        public static readonly string WeekToEnd = DSDateNames.WKE.ToString();
    }
}
