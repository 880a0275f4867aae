/*
 * Checks the client's blocking calls through DSClient.DataService against the local service that
 * ServiceFixture runs. Most tests are repeated for the default endpoint type, REST with XML and
 * REST with JSON. Each test calls _service.Use with its transport and then adjusts the static
 * DSClient.Options as it needs. Series builds a daily series over the first ten days of January
 * 2024, so responses carry ten dates and ten values per symbol and datatype. Besides plain data,
 * the tests cover logon, unknown symbols, request properties, lists and bundles over the item
 * limit, expressions, and plain uncompressed SOAP, which runs in an AppDomain of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Zalvizo.DswsApi.Tests
{
    [Collection("Service")]
    public class BlockingCallTests
    {
        private readonly ServiceFixture _service;

        public BlockingCallTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// These endpoint types drive every theory here and, through AsyncCallTests.Transports, the
        /// async tests too. Plain SOAP is tested only in GetDataOverPlainSoap.
        /// </summary>
        public static IEnumerable<object[]> Transports
        {
            get
            {
                yield return new object[] { DSEndPointTypes.Default };
                yield return new object[] { DSEndPointTypes.RestXml };
                yield return new object[] { DSEndPointTypes.RestJson };
            }
        }

        /// <summary>
        /// Daily from 1 to 10 January 2024 with both ends counted gives ten dates, the weekend of
        /// the 6th and 7th included, as GetDataTimeSeries asserts.
        /// </summary>
        static DSDataRequest Series(DSInstrument instrument, params string[] datatypes)
        {
            return new DSDataRequest
            {
                Instrument = instrument,
                DataTypes = new DSDataTypes(datatypes),
                Date = new DSTimeSeriesDate(DSDateType.Absolute(new DateTime(2024, 1, 1)), DSDateType.Absolute(new DateTime(2024, 1, 10)), DSDateFrequency.Daily)
            };
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void Ping(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            // Ping without properties only has to succeed. With properties, the answer must echo
            // back the pair that was sent.
            DSClient.DataService.Ping();
            var answer = DSClient.DataService.Ping(new Dictionary<string, object> { { "Hello", "World" } });
            Assert.Equal("World", answer["Hello"]);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void Logon(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            DSClient.DataService.Logon();
            var token = DSClient.Options.CurrentTokenValue;
            Assert.False(string.IsNullOrEmpty(token));
            DSClient.DataService.Logon();
            // Logging on again replaces the token with a new one rather than keeping the first.
            Assert.NotEqual(token, DSClient.Options.CurrentTokenValue);

            DSClient.Options.Password = "wrong";
            // The service refuses a wrong password with InvalidCredentials; a missing user name is
            // refused with ArgumentException instead.
            Assert.Equal("InvalidCredentials", Assert.Throws<DSException>(() => DSClient.DataService.Logon()).Code);
            DSClient.Options.UserName = null;
            Assert.Throws<ArgumentException>(() => DSClient.DataService.Logon());
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataTimeSeries(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            var response = DSClient.DataService.GetData(Series(new DSInstrument("VOD"), "PL", "PH"));

            // Logon was never called, so GetData logged on by itself and left the token in the
            // options.
            Assert.False(string.IsNullOrEmpty(DSClient.Options.CurrentTokenValue));
            Assert.Equal(Enumerable.Range(1, 10).Select(x => new DateTime(2024, 1, x)), response.Dates.Select(x => x.Date));
            var lows = response["PL"]["VOD"].GetValue<double[]>();
            var highs = response["PH"]["VOD"].GetValue<double[]>();
            Assert.Equal(10, lows.Length);
            // PL and PH for the same symbol must differ, which shows the two datatypes were not
            // given the same series.
            Assert.NotEqual(lows, highs);
            // Asking for PL alone gives the same values as asking for it beside PH.
            Assert.Equal(lows, DSClient.DataService.GetData(Series(new DSInstrument("VOD"), "PL"))["PL"]["VOD"].GetValue<double[]>());
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataSnapshotOfSymbolSet(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            // A snapshot date gives one date and one value per symbol, not a series.
            var response = DSClient.DataService.GetData(new DSDataRequest
            {
                Instrument = new DSInstrument("VOD", "BARC", "NOSUCH"),
                DataTypes = new DSDataTypes("P"),
                Date = new DSSnapshotDate(DSDateType.Absolute(new DateTime(2024, 3, 1)))
            });

            Assert.Equal(new DateTime(2024, 3, 1), response.Dates.Single().Date);
            // Symbols come back in the order they were asked for, the unknown one included.
            Assert.Equal(new[] { "VOD", "BARC", "NOSUCH" }, response["P"].SymbolValues.Select(x => x.Symbol));
            Assert.Equal(DSSymbolResponseValueType.Double, response["P"]["VOD"].Type);
            Assert.True(response["P"]["BARC"].GetValue<double>() > 0);

            // An unknown symbol does not fail the request. Its entry has type Error, its string
            // value names the symbol, and reading it as a number throws DataError.
            var unknown = response["P"]["NOSUCH"];
            Assert.Equal(DSSymbolResponseValueType.Error, unknown.Type);
            Assert.Contains("NOSUCH", unknown.GetValue<string>());
            Assert.Equal("DataError", Assert.Throws<DSException>(() => unknown.GetValue<double>()).Code);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataWithRequestProperties(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            var request = Series(new DSInstrument("VOD"), "PL");
            request.Tag = "mine";
            // Each flag is checked below: the currency, the expanded names of the symbol and the
            // datatype, and no dates.
            request.Properties = new DSDataRequestProperties(DSDataRequestPropertyTypes.ReturnCurrency | DSDataRequestPropertyTypes.ReturnInstrumentExpandedName
                | DSDataRequestPropertyTypes.DontReturnDates | DSDataRequestPropertyTypes.ReturnDataTypeExpandedName);
            var response = DSClient.DataService.GetData(request);

            Assert.Equal("GBP", response["PL"]["VOD"].Currency);
            Assert.Equal("VODAFONE GROUP", response.SymbolNames.Single(x => x.Key == "VOD").Value);
            Assert.Equal("PRICE LOW", response.DataTypeNames.Single(x => x.Key == "PL").Value);
            // DontReturnDates drops Dates but keeps all ten values.
            Assert.Null(response.Dates);
            Assert.Equal("mine", response.Tag);
            Assert.Equal(10, response["PL"]["VOD"].GetValue<double[]>().Length);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataOfListOverTheLimitFallsBackOnBundles(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            // The test name says the list is over the service's item limit. With
            // MaxRequestsInDataBundle set, the call still returns all twelve members for both
            // datatypes, each with ten daily values.
            DSClient.Options.Advanced.MaxRequestsInDataBundle = ServiceFixture.ItemLimit;
            var response = DSClient.DataService.GetData(Series(new DSInstrument("LUKBIG12", DSInstrumentProperties.IsList), "PL", "PH"));

            Assert.Equal(12, response["PL"].SymbolValues.Length);
            Assert.Equal(12, response["PH"].SymbolValues.Length);
            Assert.Contains(response["PH"].SymbolValues, x => x.Symbol == "BATS");
            Assert.All(response["PL"].SymbolValues, x => Assert.Equal(10, x.GetValue<double[]>().Length));
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataWithoutAutoLogonOrWithProfiling(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            // With automatic logon off and no Logon call, the request is sent without a token and
            // the service answers with InvalidToken.
            DSClient.Options.Advanced.DonotAutoLogon = true;
            Assert.Equal("InvalidToken", Assert.Throws<DSException>(() => DSClient.DataService.GetData(Series(new DSInstrument("VOD"), "PL"))).Code);

            _service.Use(endPointType);
            // Profile level 1 fills responseOptions with the time taken, as a TimeSpan.
            DSClient.Options.Advanced.ProfileLevel = 1;
            IDictionary<string, object> responseOptions;
            DSClient.DataService.GetData(Series(new DSInstrument("VOD"), "PL"), null, out responseOptions);
            Assert.IsType<TimeSpan>(responseOptions["DswsApi.TimeTaken"]);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataBundle(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            // Each request is tagged with its symbol, so the order of the responses can be checked
            // by tag as well as by symbol.
            var requests = new[] { "VOD", "MSFT", "SAP" }.Select(x => { var r = Series(new DSInstrument(x), "P"); r.Tag = x; return r; }).ToArray();
            var responses = DSClient.DataService.GetDataBundle(requests).ToArray();

            Assert.Equal(new[] { "VOD", "MSFT", "SAP" }, responses.Select(x => x.Tag));
            Assert.Equal(new[] { "VOD", "MSFT", "SAP" }, responses.Select(x => x["P"].SymbolValues.Single().Symbol));
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataBundleOverTheLimit(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            var symbols = new[] { "VOD", "BARC", "HSBA", "BP.", "SHEL", "AZN", "ULVR", "GSK" };
            var requests = symbols.Select(x => Series(new DSInstrument(x), "PL", "PH")).ToArray();
            // Without MaxRequestsInDataBundle set, eight requests of two datatypes each are
            // refused as a whole with InvalidArgument.
            Assert.Equal("InvalidArgument", Assert.Throws<DSException>(() => DSClient.DataService.GetDataBundle(requests)).Code);

            DSClient.Options.Advanced.MaxRequestsInDataBundle = ServiceFixture.ItemLimit;
            // With the setting, the same eight requests go through, and the responses keep the
            // requests' order.
            var responses = DSClient.DataService.GetDataBundle(requests).ToArray();
            Assert.Equal(symbols, responses.Select(x => x["PH"].SymbolValues.Single().Symbol));

            // A single request with all eight symbols and both datatypes is refused even with the
            // setting in place.
            var tooLarge = Series(new DSInstrument(symbols), "PL", "PH");
            Assert.Equal("InvalidArgument", Assert.Throws<DSException>(() => DSClient.DataService.GetDataBundle(new[] { tooLarge })).Code);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataBundleOfListOverTheLimitFallsBackOnBundles(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            DSClient.Options.Advanced.MaxRequestsInDataBundle = ServiceFixture.ItemLimit;
            var datatypes = new[] { "P", "PH", "PL", "PO", "MV", "VO" };
            var response = DSClient.DataService.GetDataBundle(new[] { Series(new DSInstrument("LUKBIG12", DSInstrumentProperties.IsList), datatypes) }).Single();

            // All six datatypes come back for the twelve-member list, in the order they were asked
            // for.
            Assert.Equal(datatypes, response.DataTypeValues.Select(x => x.DataType));
            // Count runs GetValue on every entry, so each of the twelve values per datatype must
            // read as a double array.
            Assert.All(response.DataTypeValues, x => Assert.Equal(12, x.SymbolValues.Select(v => v.GetValue<double[]>()).Count()));
            Assert.Contains(response["VO"].SymbolValues, x => x.Symbol == "BATS");
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataOfExpression(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            const string expression = "VOD(PL) + VOD(PH)";
            // An expression is its own symbol, so its values are looked up under the full
            // expression text.
            var sums = DSClient.DataService.GetData(Series(new DSInstrument(expression, DSInstrumentProperties.IsExpression), "P"))["P"][expression].GetValue<double[]>();
            var terms = DSClient.DataService.GetData(Series(new DSInstrument("VOD"), "PL", "PH"));
            // The expected sums come from PL and PH fetched on their own and added day by day;
            // they are compared to 8 decimal places.
            var expected = terms["PL"]["VOD"].GetValue<double[]>().Zip(terms["PH"]["VOD"].GetValue<double[]>(), (low, high) => low + high).ToArray();
            Assert.Equal(10, sums.Length);
            Assert.All(Enumerable.Range(0, 10), i => Assert.Equal(expected[i], sums[i], 8));

            // The first expression ends on an operator with no term after it, and the second names
            // an unknown symbol. Either one gives an Error value instead of failing the request.
            foreach (var bad in new[] { "VOD(PL) +", "NOSUCH(PL) * 2" })
            {
                var value = DSClient.DataService.GetData(Series(new DSInstrument(bad, DSInstrumentProperties.IsExpression), "P"))["P"][bad];
                Assert.Equal(DSSymbolResponseValueType.Error, value.Type);
            }
        }

        [Fact]
        public void GetDataOverPlainSoap()
        {
            // The SOAP channel settings are read once a process, so plain SOAP runs in a domain of its own.
            var domain = AppDomain.CreateDomain("PlainSoap", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The new domain shares no static state with this one, so the service address and
                // the certificate thumbprint are passed in with SetData, and the result comes back
                // through GetData.
                domain.SetData("ServiceUri", _service.ServiceUri);
                domain.SetData("Thumbprint", _service.Thumbprint);
                domain.DoCallBack(GetDataOverPlainSoapInThisDomain);
                Assert.Equal(10, domain.GetData("Values"));
            }
            finally
            {
                // Unloading in finally removes the domain and its client state even when the
                // assertion fails.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the new domain, so it sets everything up itself: trust in the service
        /// certificate, the address, plain SOAP without compression, and the credentials.
        /// </summary>
        static void GetDataOverPlainSoapInThisDomain()
        {
            var domain = AppDomain.CurrentDomain;
            ServiceFixture.Trust((string)domain.GetData("Thumbprint"));
            DSClient.Options.Advanced.ServiceUri = (Uri)domain.GetData("ServiceUri");
            DSClient.Options.EndPointType = DSEndPointTypes.Soap;
            DSClient.Options.EndPointBehavior.UseCompression = false;
            DSClient.Options.UserName = ServiceFixture.UserName;
            DSClient.Options.Password = ServiceFixture.Password;
            // Only the count of values is passed back, as an int that crosses the domain boundary;
            // the ten days of the series make it 10.
            domain.SetData("Values", DSClient.DataService.GetData(Series(new DSInstrument("VOD"), "PL"))["PL"]["VOD"].GetValue<double[]>().Length);
        }
    }
}
