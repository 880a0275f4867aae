using System.Linq;


namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Base-class representing a date
    /// </summary>
    public abstract class DSDateBase
    {
        /// <summary>
        /// Prevents a default instance of the DSDateBase class from being created.
        /// </summary>
        protected DSDateBase()
        { }
    }


    /// <summary>
    /// Snapshot data date
    /// </summary>
    public sealed class DSSnapshotDate : DSDateBase
    {
        /// <summary>
        /// Creates a new snapshot date reference using the given 'AsOf' date.
        /// </summary>
        /// <param name="asof">Snapshot date ('AsOf' date)</param>
        public DSSnapshotDate(DSDateType asof) 
        {
            AsOf = asof;
        }

        /// <summary>
        /// Snapshot date ('AsOf' date).
        /// </summary>
        public DSDateType AsOf {get; private set;}

        /// <summary>
        /// Converts this date to internal DS date format
        /// </summary>
        /// <returns></returns>
        internal DSDate ToDSDate()
        {
            return new DSDate()
            {
                Kind = DSDateKind.Snapshot,
                Start = this.AsOf != null? this.AsOf.Value: null
            };
        }

        /// <summary>
        /// Converts an internal date to user format
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal static DSSnapshotDate FromDSDate(DSDate value)
        {
            return new DSSnapshotDate(DSDateType.Literal(value.Start));
        }
    }


    /// <summary>
    /// Time-series data date
    /// </summary>
    public sealed class DSTimeSeriesDate : DSDateBase
    {
        /// <summary>
        /// Creates a new time series date based on the given dates and frequency
        /// </summary>
        /// <param name="start">Start date</param>
        /// <param name="end">End date</param>
        /// <param name="frequency">Frequency</param>
        public DSTimeSeriesDate(DSDateType start, DSDateType end, DSDateFrequency frequency)
        {
            Start = start;
            End = end;
            Frequency = frequency;
        }

        /// <summary>
        /// Start date
        /// </summary>
        public DSDateType Start { get; private set; }
        /// <summary>
        /// End date
        /// </summary>
        public DSDateType End { get; private set; }
        /// <summary>
        /// Requested frequency/interval
        /// </summary>
        public DSDateFrequency Frequency { get; private set; }


        /// <summary>
        /// Converts this date to internal DS date format
        /// </summary>
        /// <returns></returns>
        internal DSDate ToDSDate()
        {
            return new DSDate()
            {
                Kind = DSDateKind.TimeSeries,
                Start = this.Start != null ? this.Start.Value : null,
                End = this.End != null ? this.End.Value : null,
                Frequency = DSDateType.FrequencyString(this.Frequency)
            };
        }

        /// <summary>
        /// Converts an internal date to user format
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal static DSTimeSeriesDate FromDSDate(DSDate value)
        {
            return new DSTimeSeriesDate(
                DSDateType.Literal(value.Start),
                DSDateType.Literal(value.End),
                DSDateType.FromFrequencyString(value.Frequency));
        }
    }
}
