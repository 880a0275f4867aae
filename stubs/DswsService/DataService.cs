/*
 * What the stand-in service does: checks the account and hands out tokens, and answers data
 * requests from the instruments and lists of data.json, and expressions of them (Expression.cs).
 * Every value is computed from the symbol's base figure, the datatype and the date, so the same
 * request gets the same answer.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace DswsService
{
    sealed class ServiceFault : Exception
    {
        public ServiceFault(string code, string message, string subCode = null) : base(message)
        {
            Fault = new DSFault { Code = code, Message = message, SubCode = subCode };
        }

        public DSFault Fault { get; }
    }

    sealed class Settings
    {
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public TimeSpan TokenLifetime { get; set; }
        public int ItemLimit { get; set; }
    }

    sealed class Catalog
    {
        public sealed class Instrument
        {
            public string Symbol { get; set; }
            public string Name { get; set; }
            public string Currency { get; set; }
            public double Base { get; set; }
        }

        public sealed class List
        {
            public string Name { get; set; }
            public string[] Constituents { get; set; }
        }

        public Instrument[] Instruments { get; set; }
        public List[] Lists { get; set; }
        public Dictionary<string, string> DataTypes { get; set; }

        public static Catalog Load(string path)
        {
            return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }

    sealed class DataService
    {
        private readonly Settings _settings;
        private readonly Dictionary<string, Catalog.Instrument> _instruments;
        private readonly Dictionary<string, string[]> _lists;
        private readonly Dictionary<string, string> _datatypeNames;
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();

        public DataService(Settings settings, Catalog catalog)
        {
            _settings = settings;
            _instruments = catalog.Instruments.ToDictionary(x => x.Symbol);
            _lists = catalog.Lists.ToDictionary(x => x.Name, x => x.Constituents);
            _datatypeNames = catalog.DataTypes;
        }

        public DSStringObjectKVPair[] Ping(DSStringObjectKVPair[] properties)
        {
            return properties;
        }

        public DSGetTokenResponse GetToken(DSGetTokenRequest request)
        {
            if (request.UserName != _settings.UserName || request.Password != _settings.Password)
            {
                throw new ServiceFault("InvalidCredentials", "The user name or the password is wrong.");
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var expiry = DateTime.UtcNow.Add(_settings.TokenLifetime);
            _tokens[token] = expiry;
            return new DSGetTokenResponse { TokenValue = token, TokenExpiry = expiry };
        }

        public DSGetDataResponse GetData(DSGetDataRequest request)
        {
            CheckToken(request.TokenValue);
            var symbols = Symbols(request.DataRequest.Instrument);
            CheckList(request.DataRequest, symbols.Length * Count(request.DataRequest.DataTypes));
            return new DSGetDataResponse { DataResponse = Answer(request.DataRequest, symbols) };
        }

        public DSGetDataBundleResponse GetDataBundle(DSGetDataBundleRequest request)
        {
            CheckToken(request.TokenValue);
            var requests = request.DataRequests ?? new DSDataRequest[0];
            var symbols = requests.Select(x => Symbols(x.Instrument)).ToArray();
            var items = requests.Select((x, i) => symbols[i].Length * Count(x.DataTypes)).ToArray();
            for (int i = 0; i < requests.Length; i++)
            {
                CheckList(requests[i], items[i]);
            }
            int total = items.Sum();
            if (total > _settings.ItemLimit)
            {
                throw new ServiceFault("InvalidArgument",
                    string.Format("The bundle asks for {0} items, over the limit of {1}.", total, _settings.ItemLimit));
            }
            return new DSGetDataBundleResponse { DataResponses = requests.Select((x, i) => Answer(x, symbols[i])).ToArray() };
        }

        private void CheckList(DSDataRequest request, int items)
        {
            if (Flag(request.Instrument.Properties, "IsList") && items > _settings.ItemLimit)
            {
                throw new ServiceFault("ResponseTooLarge",
                    string.Format("The list asks for {0} items, over the limit of {1}.", items, _settings.ItemLimit), "Lists");
            }
        }

        private void CheckToken(string token)
        {
            DateTime expiry;
            if (string.IsNullOrEmpty(token) || !_tokens.TryGetValue(token, out expiry) || expiry <= DateTime.UtcNow)
            {
                throw new ServiceFault("InvalidToken", "The token is missing, unknown or expired.");
            }
        }

        private static int Count(DSDataType[] datatypes)
        {
            return datatypes == null ? 0 : datatypes.Length;
        }

        private static bool Flag(DSStringObjectKVPair[] properties, string key)
        {
            return properties != null && properties.Any(x => x.Key == key && true.Equals(x.Value));
        }

        private string[] Symbols(DSInstrument instrument)
        {
            if (instrument == null || string.IsNullOrEmpty(instrument.Value))
            {
                throw new ServiceFault("InvalidArgument", "The request has no instrument.");
            }

            string[] constituents;
            if (Flag(instrument.Properties, "IsList") && _lists.TryGetValue(instrument.Value, out constituents))
            {
                return constituents;
            }
            if (Flag(instrument.Properties, "IsSymbolSet"))
            {
                return instrument.Value.Split(',');
            }
            return new[] { instrument.Value };
        }

        private DSDataResponse Answer(DSDataRequest request, string[] symbols)
        {
            var instrumentProperties = request.Instrument.Properties;
            bool series = request.Date != null && request.Date.Kind == DSDateKind.TimeSeries;
            bool expression = Flag(instrumentProperties, "IsExpression");
            var dates = series
                ? Series(ParseDate(request.Date.Start), ParseDate(request.Date.End), request.Date.Frequency)
                : new[] { ParseDate(request.Date == null ? null : request.Date.Start) };

            var response = new DSDataResponse { Tag = request.Tag };
            if (!Flag(instrumentProperties, "ReturnNoDates"))
            {
                response.Dates = dates;
            }
            if (Flag(instrumentProperties, "ReturnName"))
            {
                response.SymbolNames = symbols.Where(_instruments.ContainsKey)
                    .Select(x => new DSStringKVPair { Key = x, Value = _instruments[x].Name }).ToArray();
            }

            if (Count(request.DataTypes) == 0)
            {
                // Without datatypes the answer lists the symbols (a list's constituents) by name.
                response.DataTypeValues = new[]
                {
                    new DSDataTypeResponseValue
                    {
                        DataType = "NAME",
                        SymbolValues = symbols.Select(x => Value(x, instrumentProperties, i => new DSSymbolResponseValue { Type = DSSymbolResponseValueType.String, Value = i.Name })).ToArray()
                    }
                };
                return response;
            }

            response.DataTypeValues = request.DataTypes.Select(datatype => new DSDataTypeResponseValue
            {
                DataType = datatype.Value,
                SymbolValues = symbols.Select(x => expression
                    ? Evaluate(x, datatype.Value, dates, series)
                    : Value(x, instrumentProperties, i => Numbers(dates.Select(d => Compute(i, datatype.Value, d)).ToArray(), series))).ToArray()
            }).ToArray();

            var named = request.DataTypes.Where(x => Flag(x.Properties, "ReturnName")).ToArray();
            if (named.Any())
            {
                response.DataTypeNames = named.Select(x => new DSStringKVPair
                {
                    Key = x.Value,
                    Value = _datatypeNames.TryGetValue(x.Value, out var name) ? name : x.Value
                }).ToArray();
            }
            return response;
        }

        private DSSymbolResponseValue Value(string symbol, DSStringObjectKVPair[] instrumentProperties, Func<Catalog.Instrument, DSSymbolResponseValue> make)
        {
            Catalog.Instrument instrument;
            if (!_instruments.TryGetValue(symbol, out instrument))
            {
                return Error(symbol, string.Format("{0} NOT FOUND", symbol));
            }

            var value = make(instrument);
            value.Symbol = symbol;
            if (Flag(instrumentProperties, "ReturnCurrency"))
            {
                value.Currency = instrument.Currency;
            }
            return value;
        }

        private DSSymbolResponseValue Evaluate(string expression, string datatype, DateTime[] dates, bool series)
        {
            try
            {
                var values = dates.Select(d => Expression.Evaluate(expression, datatype, (symbol, type) =>
                    _instruments.TryGetValue(symbol, out var instrument) ? Compute(instrument, type, d) : throw new FormatException(string.Format("{0} NOT FOUND", symbol))));
                var value = Numbers(values.ToArray(), series);
                value.Symbol = expression;
                return value;
            }
            catch (FormatException e)
            {
                return Error(expression, e.Message);
            }
        }

        private static DSSymbolResponseValue Numbers(double[] values, bool series)
        {
            return series
                ? new DSSymbolResponseValue { Type = DSSymbolResponseValueType.DoubleArray, Value = values }
                : new DSSymbolResponseValue { Type = DSSymbolResponseValueType.Double, Value = values[0] };
        }

        private static DSSymbolResponseValue Error(string symbol, string message)
        {
            return new DSSymbolResponseValue { Symbol = symbol, Type = DSSymbolResponseValueType.Error, Value = "$$ER: " + message };
        }

        private static double Compute(Catalog.Instrument instrument, string datatype, DateTime date)
        {
            // A fixed spread for each datatype, and a slow wave over the days.
            int spread = datatype.Aggregate(0, (hash, c) => (hash * 31 + c) % 1000) % 21 - 10;
            double wave = Math.Sin((date - new DateTime(2000, 1, 1)).TotalDays / 7.0);
            return Math.Round(instrument.Base * (1 + spread / 100.0) * (1 + wave / 20.0), 4);
        }

        private static DateTime[] Series(DateTime start, DateTime end, string frequency)
        {
            var dates = new List<DateTime>();
            for (var date = start; date <= end; date = Step(date, frequency, 1))
            {
                dates.Add(date);
            }
            return dates.ToArray();
        }

        private static DateTime Step(DateTime date, string unit, int count)
        {
            switch (unit)
            {
                case "W": return date.AddDays(7 * count);
                case "M": return date.AddMonths(count);
                case "Q": return date.AddMonths(3 * count);
                case "Y": return date.AddYears(count);
                case null:
                case "":
                case "D": return date.AddDays(count);
            }
            throw new ServiceFault("InvalidArgument", string.Format("Unknown frequency '{0}'.", unit));
        }

        private static DateTime ParseDate(string text)
        {
            var today = DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc);
            if (string.IsNullOrEmpty(text) || text == "TODAY")
            {
                return today;
            }

            DateTime absolute;
            if (DateTime.TryParseExact(text, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" }, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out absolute))
            {
                return absolute;
            }

            // Relative: a signed offset from today, with an optional unit (days when none).
            int offset;
            bool hasUnit = char.IsLetter(text[text.Length - 1]);
            var unit = hasUnit ? text.Substring(text.Length - 1).ToUpperInvariant() : "D";
            var number = hasUnit ? text.Substring(0, text.Length - 1) : text;
            if ((text[0] == '-' || text[0] == '+') && int.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out offset))
            {
                return Step(today, unit, offset);
            }

            throw new ServiceFault("InvalidArgument", string.Format("The date '{0}' is not understood.", text));
        }
    }
}
