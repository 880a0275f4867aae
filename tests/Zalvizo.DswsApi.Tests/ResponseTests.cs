/*
 * Checks how values are read from a data response: GetValue<T> conversions between scalars and
 * arrays, the behaviour of Error and Empty values, and lookups through the indexers and TryGet of
 * DSDataResponse and DSDataTypeResponseValue. Value builds a value for the symbol "VOD" with the
 * given type and stored object.
 */
using Xunit;

namespace Zalvizo.DswsApi.Tests
{
    public class ResponseTests
    {
        static DSSymbolResponseValue Value(DSSymbolResponseValueType type, object value)
        {
            return new DSSymbolResponseValue { Symbol = "VOD", Type = type, Value = value };
        }

        [Fact]
        public void GetValueConvertsBetweenScalarsAndArrays()
        {
            Assert.Equal(new[] { 1.5 }, Value(DSSymbolResponseValueType.Double, 1.5).GetValue<double[]>());
            // An array read as a scalar gives its first element: { 2.0, 3.0 } read as int gives 2.
            Assert.Equal(2, Value(DSSymbolResponseValueType.DoubleArray, new[] { 2.0, 3.0 }).GetValue<int>());
            // An empty array read as a scalar gives the default, 0.0.
            Assert.Equal(0.0, Value(DSSymbolResponseValueType.DoubleArray, new double[0]).GetValue<double>());
            // Null elements become 0 when read as double[], but stay null when read as double?[]
            // on the next line.
            Assert.Equal(new[] { 1.0, 0.0 }, Value(DSSymbolResponseValueType.ObjectArray, new object[] { 1, null }).GetValue<double[]>());
            Assert.Equal(new double?[] { 4.0, null }, Value(DSSymbolResponseValueType.NullableDoubleArray, new object[] { 4, null }).GetValue<double?[]>());
            // A target type with no conversion from a string array throws DSException.
            Assert.Throws<DSException>(() => Value(DSSymbolResponseValueType.StringArray, new[] { "a" }).GetValue<System.DateTime?[][]>());
        }

        [Fact]
        public void GetValueOfErrorAndEmpty()
        {
            var error = Value(DSSymbolResponseValueType.Error, "No data");
            Assert.Equal("No data", error.GetValue<string>());
            // An Error value reads as its message when a string is asked for; any other type
            // throws a DSException carrying that message and the code "DataError".
            var exception = Assert.Throws<DSException>(() => error.GetValue<double[]>());
            Assert.Equal("No data", exception.Message);
            Assert.Equal("DataError", exception.Code);

            // An Empty value reads as null whatever object it holds.
            Assert.Null(Value(DSSymbolResponseValueType.Empty, new[] { 1.0 }).GetValue<double[]>());
            // A null stored value read as int gives the default, 0.
            Assert.Equal(0, Value(DSSymbolResponseValueType.Int, null).GetValue<int>());
        }

        [Fact]
        public void ResponseIndexersAndTryGet()
        {
            var vod = Value(DSSymbolResponseValueType.Double, 1.0);
            var response = new DSDataResponse
            {
                DataTypeValues = new[] { new DSDataTypeResponseValue { DataType = "PL", SymbolValues = new[] { vod } } }
            };

            Assert.Same(vod, response["PL"]["VOD"]);
            DSDataTypeResponseValue datatype;
            DSSymbolResponseValue symbol;
            Assert.True(response.TryGet("PL", out datatype));
            Assert.False(datatype.TryGet("BARC", out symbol));
            // A failed TryGet sets the out value to null.
            Assert.Null(symbol);
            Assert.False(new DSDataResponse().TryGet("PL", out datatype));

            // A missing data type throws with code "DataError", and a missing symbol's message
            // quotes the symbol.
            Assert.Equal("DataError", Assert.Throws<DSException>(() => response["PH"]).Code);
            Assert.Contains("'BARC'", Assert.Throws<DSException>(() => response["PL"]["BARC"]).Message);
        }
    }
}
