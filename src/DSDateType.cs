/*
 * Builds the date strings a data request sends to the service, in three forms: an ISO-style
 * absolute date, a signed offset from today, or any literal text. Instances come only from the
 * static factory methods and never change afterwards. The two internal helpers convert between the
 * frequency enum and its name strings, and each is the inverse of the other for the five listed
 * frequencies.
 */
using System;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Describes a date to be used in a DataRequest. Can describe an relative (to the current date) or absolute (calendar) date.
    /// Read-only, use DSDateType.Absolute, DSDateType.Relative and DSDateType.Literal methods to create instances.
    /// </summary>
    public sealed class DSDateType
    {
        #region Internal variables and properties

        /// <summary>
        /// Assigned only by the factory methods through object initializers, and no member sets it
        /// later.
        /// </summary>
        private string _value;

        /// <summary>
        /// Gets  the value of the DSDateType object. <para/>
        /// Examples: <para/>
        /// Absolute: 2015-01-15 <para/>
        /// Relative: -1m <para/>
        /// Literal: ED
        /// </summary>
        public string Value
        {
            get { return _value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Being private, this constructor forces all callers to go through Absolute, Relative or
        /// Literal.
        /// </summary>
        private DSDateType()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DSDateType class as an absolute calendar date (independent of current date).
        /// </summary>
        /// <param name="date">A DateTime object, only the date part is used (time is ignored).</param>
        public static DSDateType Absolute(DateTime date)
        {
            // The time of day is dropped and the "s" format gives the sortable pattern, so any time
            // on 15 January 2015 becomes "2015-01-15T00:00:00".
            return new DSDateType() {_value = date.Date.ToString("s")};
        }

        /// <summary>
        /// Initializes a new instance of the DSDateType class as an relative calendar date (relative to the current date).
        /// </summary>
        /// <param name="offset">The magnitude of the offset from the current date (e.g. for one day before now use -1 as the value).</param>
        public static DSDateType Relative(int offset)
        {
            // Passing None means FrequencyString adds nothing, so an offset of -1 produces just
            // "-1".
            return Relative(offset, DSDateFrequency.None);
        }

        /// <summary>
        /// Initializes a new instance of the DSDateType class as an relative calendar date (relative to the current date).
        /// </summary>
        /// <param name="offset">The magnitude of the offset from the current date (e.g. for one day before now use -1 as the value)</param>
        /// <param name="frequency">The frequency of the time units specified in the offset parameter.</param>
        public static DSDateType Relative(int offset, DSDateFrequency frequency)
        {
            // A zero offset counts as non-positive and gives "-0", and a positive offset gets an
            // explicit "+". For example, 3 with None gives "+3", and -2 with Monthly gives "-2"
            // followed by the Monthly name string.
            return new DSDateType() {_value = String.Format("{0}{1}{2}", offset <= 0 ? "-" : "+", Math.Abs(offset), FrequencyString(frequency))};
        }

        /// <summary>
        /// Initializes a new instance of the DSDateType class using a literal string implementation.
        /// </summary>
        /// <param name="value">The string to designate the DataRequest date.</param>
        public static DSDateType Literal(string value)
        {
            return new DSDateType() {_value = value};
        }

        #endregion

        #region Static "string to enum" and "enum to string" functions

        /// <summary>
        /// None, and any value not listed in the switch, falls through to an empty string, which
        /// leaves the offset without a unit.
        /// </summary>
        internal static string FrequencyString(DSDateFrequency frequency)
        {
            switch (frequency)
            {
                case DSDateFrequency.Weekly:
                    return DSDateFrequencyNames.W.ToString();

                case DSDateFrequency.Daily:
                    return DSDateFrequencyNames.D.ToString();

                case DSDateFrequency.Yearly:
                    return DSDateFrequencyNames.Y.ToString();

                case DSDateFrequency.Quarterly:
                    return DSDateFrequencyNames.Q.ToString();

                case DSDateFrequency.Monthly:
                    return DSDateFrequencyNames.M.ToString();
            }
            return String.Empty;
        }

        /// <summary>
        /// Compares with ordinal, case-sensitive equality against each name string in turn. Null,
        /// empty or unmatched input returns None rather than throwing.
        /// </summary>
        internal static DSDateFrequency FromFrequencyString(string value)
        {
            if (value == DSDateFrequencyNames.D.ToString())
            {
               return DSDateFrequency.Daily;
            }
            else if (value == DSDateFrequencyNames.W.ToString())
            {
                return DSDateFrequency.Weekly;
            }
            else if (value == DSDateFrequencyNames.M.ToString())
            {
                return DSDateFrequency.Monthly;
            }
            else if (value == DSDateFrequencyNames.Q.ToString())
            {
                return DSDateFrequency.Quarterly;
            }
            else if (value == DSDateFrequencyNames.Y.ToString())
            {
                return DSDateFrequency.Yearly;
            }
            else
            {
                return DSDateFrequency.None;
            }
        }

        #endregion
    }
}
