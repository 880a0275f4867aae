/*
 * Checks how request objects are built: the date strings DSDateType produces, instrument symbol
 * sets and flags, and how request-level properties are copied onto the instrument and data types.
 * RoundTrip passes a request through DataContractSerializer to show that date subtypes, tags and
 * data types survive serialization. Property reads one key from a properties array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace Zalvizo.DswsApi.Tests
{
    public class RequestTests
    {
        /// <summary>
        /// Writes the request to memory and reads it back; the position reset is needed because
        /// ReadObject would otherwise start at the end of the stream.
        /// </summary>
        static DSDataRequest RoundTrip(DSDataRequest request)
        {
            var serializer = new DataContractSerializer(typeof(DSDataRequest));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, request);
                stream.Position = 0;
                return (DSDataRequest)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Gives null both for a null array and for a missing key. SingleOrDefault throws if a key
        /// appears twice, so a duplicate key fails the test.
        /// </summary>
        static object Property(DSStringObjectKVPair[] properties, string key)
        {
            var pair = properties == null ? null : properties.SingleOrDefault(x => x.Key == key);
            return pair == null ? null : pair.Value;
        }

        [Fact]
        public void DateTypesGiveTheServiceForms()
        {
            // Absolute keeps only the date, so 15 Jan 2015 13:45:30 becomes "2015-01-15T00:00:00".
            Assert.Equal("2015-01-15T00:00:00", DSDateType.Absolute(new DateTime(2015, 1, 15, 13, 45, 30)).Value);
            Assert.Equal("-1", DSDateType.Relative(-1).Value);
            // Zero is written with a minus sign, "-0", not "+0".
            Assert.Equal("-0", DSDateType.Relative(0).Value);
            Assert.Equal("+3", DSDateType.Relative(3).Value);
            Assert.Equal("-2M", DSDateType.Relative(-2, DSDateFrequency.Monthly).Value);
            Assert.Equal("SQDATE", DSDateType.Literal(DSDateLiterals.StartDateOfQuarter).Value);
        }

        [Fact]
        public void RequestCarriesSnapshotAndTimeSeriesDates()
        {
            var series = RoundTrip(new DSDataRequest
            {
                Instrument = new DSInstrument("VOD"),
                DataTypes = new DSDataTypes("PL"),
                Date = new DSTimeSeriesDate(DSDateType.Relative(-30), DSDateType.Literal(DSDateLiterals.Today), DSDateFrequency.Weekly),
                Tag = "t1"
            });
            // The serializer restores the DSTimeSeriesDate subtype, not just the base date type.
            var date = Assert.IsType<DSTimeSeriesDate>(series.Date);
            Assert.Equal("-30", date.Start.Value);
            Assert.Equal("TODAY", date.End.Value);
            Assert.Equal(DSDateFrequency.Weekly, date.Frequency);
            Assert.Equal("t1", series.Tag);
            Assert.Equal("PL", series.DataTypes.Single().Value);

            var snapshot = RoundTrip(new DSDataRequest { Instrument = new DSInstrument("VOD"), Date = new DSSnapshotDate(DSDateType.Absolute(new DateTime(2020, 3, 31))) });
            Assert.Equal("2020-03-31T00:00:00", Assert.IsType<DSSnapshotDate>(snapshot.Date).AsOf.Value);
            // With DataTypes never set, the round-tripped request gives an empty collection rather
            // than null.
            Assert.Empty(snapshot.DataTypes);
        }

        [Fact]
        public void InstrumentFlagsAndSymbolSets()
        {
            var set = new DSInstrument("VOD", "BARC");
            Assert.Equal(new[] { "VOD", "BARC" }, set.Value);
            // Passing more than one symbol marks the instrument as a symbol set, and the next
            // lines show it serializes as one comma-joined value.
            Assert.Equal(true, Property(set.Properties, "IsSymbolSet"));
            var written = new MemoryStream();
            new DataContractSerializer(typeof(DSInstrument)).WriteObject(written, set);
            Assert.Contains("<Value>VOD,BARC</Value>", System.Text.Encoding.UTF8.GetString(written.ToArray()));

            // A plain single symbol has no properties array at all, not an empty one.
            Assert.Null(new DSInstrument("VOD").Properties);
            var both = new DSInstrument("LIST", DSInstrumentProperties.IsList | DSInstrumentProperties.IsExpression);
            Assert.Equal(true, Property(both.Properties, "IsList"));
            Assert.Equal(true, Property(both.Properties, "IsExpression"));

            // A null array and an empty array are rejected with different exception types.
            Assert.Throws<ArgumentNullException>(() => new DSInstrument((string[])null));
            Assert.Throws<ArgumentException>(() => new DSInstrument(new string[0]));
        }

        [Fact]
        public void FlagPropertiesApplyWhicheverIsSetLast()
        {
            // The same flags object is set before Instrument and DataTypes in one request and
            // after them in the other, so the result must not depend on the order of the
            // initializers.
            var flags = new DSDataRequestProperties(DSDataRequestPropertyTypes.ReturnCurrency | DSDataRequestPropertyTypes.DontReturnDates | DSDataRequestPropertyTypes.ReturnDataTypeExpandedName);
            var propertiesFirst = new DSDataRequest { Properties = flags, Instrument = new DSInstrument("VOD", new Dictionary<string, object> { { "ReturnCurrency", false } }), DataTypes = new DSDataTypes("PL", "PH") };
            var propertiesLast = new DSDataRequest { Instrument = new DSInstrument("VOD"), DataTypes = new DSDataTypes("PL", "PH"), Properties = flags };

            foreach (var request in new[] { propertiesFirst, propertiesLast })
            {
                // The request flag overrides the instrument's own ReturnCurrency false;
                // DontReturnDates reaches the instrument as "ReturnNoDates".
                Assert.Equal(true, Property(request.Instrument.Properties, "ReturnCurrency"));
                Assert.Equal(true, Property(request.Instrument.Properties, "ReturnNoDates"));
                // The expanded-name flag goes to each data type as "ReturnName" and not to the
                // instrument.
                Assert.Null(Property(request.Instrument.Properties, "ReturnName"));
                Assert.All(request.DataTypes, x => Assert.Equal(true, Property(x.Properties, "ReturnName")));
            }
        }

        [Fact]
        public void DictionaryPropertiesReachTheInstrument()
        {
            var attributes = new DSDataRequestProperties(new Dictionary<string, object> { { "ReturnCurrency", true }, { "Source", "X" } });
            var propertiesFirst = new DSDataRequest { Properties = attributes, Instrument = new DSInstrument("VOD", new Dictionary<string, object> { { "ReturnCurrency", false } }) };
            var propertiesLast = new DSDataRequest { Instrument = new DSInstrument("VOD"), DataTypes = new DSDataTypes("PL"), Properties = attributes };

            foreach (var request in new[] { propertiesFirst, propertiesLast })
            {
                // The request's ReturnCurrency replaces the instrument's entry rather than adding
                // a second one.
                Assert.Single(request.Instrument.Properties, x => x.Key == "ReturnCurrency");
                Assert.Equal(true, Property(request.Instrument.Properties, "ReturnCurrency"));
                Assert.Equal("X", Property(request.Instrument.Properties, "Source"));
            }
            // Dictionary properties reach only the instrument; the data type still has no
            // properties array.
            Assert.Null(propertiesLast.DataTypes.Single().Properties);
        }
    }
}
