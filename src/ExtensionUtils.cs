/*
 * Provides extension helpers: conversion between dictionaries and DSStringObjectKVPair arrays,
 * adding to a possibly-null dictionary, forcing a URI onto https, and parsing option strings with
 * fallback defaults. The channel factory setup uses GetHttpsUri on the configured service URI.
 * TestMethod is a usage sample that runs an event-based GetData, then a blocking logon, request
 * and shutdown through DSClient.
 */
namespace Zalvizo.DswsApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Diagnostics;

    internal static class ExtensionUtils
    {
        /// <summary>
        /// Null and empty dictionaries both give null rather than an empty array. Pair order
        /// follows the dictionary's enumeration order.
        /// </summary>
        [DebuggerStepThrough]
        public static DSStringObjectKVPair[] ToDSStringObjectKVPair(this IDictionary<string, object> value)
        {
            if (value != null && value.Any())
            {
                return value.Select(x =>
                {
                    return new DSStringObjectKVPair { Key = x.Key, Value = x.Value };

                }).ToArray();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Null and empty arrays give null. ToDictionary throws on a duplicate or null key, so such
        /// arrays are not accepted.
        /// </summary>
        [DebuggerStepThrough]
        public static IDictionary<string, object> FromDSStringObjectKVPair(this DSStringObjectKVPair[] value)
        {
            if (value != null && value.Any())
            {
                return value.ToDictionary(x => x.Key, x => x.Value);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// When items is null a new dictionary is created, so callers must keep the returned
        /// reference. An existing key is overwritten, not rejected.
        /// </summary>
        [DebuggerStepThrough]
        public static IDictionary<string, object> SafeAddOption(
            this IDictionary<string, object> items,
            string key,
            object value)
        {
            items = (items == null ? new Dictionary<string, object>() : items);

            items[key] = value;

            return items;
        }

        [DebuggerStepThrough]
        public static string GetHttpsUri(this Uri uri)
        {
            if (StringComparer.InvariantCultureIgnoreCase.Equals(uri.Scheme, Uri.UriSchemeHttps))
            {
                return uri.ToString();
            }
            else
            {
                var uriBuilder = new UriBuilder(uri);
                uriBuilder.Scheme = Uri.UriSchemeHttps;
                uriBuilder.Port = (uriBuilder.Port == 80 ? -1 : uriBuilder.Port);

                return uriBuilder.Uri.ToString();
            }
        }


        [DebuggerStepThrough]
        public static void TestMethod()
        {
            #region EAP
            // The handler is attached before GetDataAsync so that the completion event is not
            // missed.
            DSClient.DataServiceAsync.GetDataCompleted += (s, args) =>
            {
                // this value should be double[].
                args.Result["PL"]["VOD"].GetValue<double[]>();
                args.Result["PH"]["VOD"].GetValue<double[]>();
            };

            // The second argument is passed as the user state of the async request.
            DSClient.DataServiceAsync.GetDataAsync(
                new DSDataRequest
                {
                    Instrument = new DSInstrument("VOD"),
                    DataTypes = new DSDataTypes("PL", "PH"),
                    Date = new DSTimeSeriesDate(
                        DSDateType.Relative(-30),
                        DSDateType.Relative(-10),
                        DSDateFrequency.Daily)
                },
                "MyState-Request1");
            #endregion

            #region Non-EAP
            // Credentials and endpoint type are set before Init and Logon.
            DSClient.Options.UserName = "Your Zalvizo Id";
            DSClient.Options.Password = "Your Password";
            DSClient.Options.EndPointType = DSEndPointTypes.Soap;

            DSClient.Init();
            DSClient.DataService.Logon();

            // most simplest Instrument, can contain multiple symbols
            new DSInstrument("VOD"); // VOD<EQUITY>
            new DSInstrument(new[] { "VOD", "BARC", "MSFT" }); // VOD<EQUITY> BARC<EQUITY> MSFT<EQUITY>

            // Expression
            new DSInstrument("VOD(PL) + VOD(PH)", DSInstrumentProperties.IsExpression); // "VOD(PL) + VOD(PH)"

            // most simplest DateRange
            new DSTimeSeriesDate(
                DSDateType.Absolute(DateTime.Now.AddDays(-20)),
                DSDateType.Absolute(DateTime.Now),
                DSDateFrequency.Daily);

            new DSTimeSeriesDate(
                DSDateType.Relative(-20),
                DSDateType.Relative(0),
                DSDateFrequency.Daily);

            new DSTimeSeriesDate(
                DSDateType.Literal(DSDateLiterals.StartDateOfQuarter), // use literal date.
                DSDateType.Absolute(DateTime.Now),
                DSDateFrequency.Weekly);

            new DSTimeSeriesDate(null, null, DSDateFrequency.None);

            // most simplest Datytype
            new DSDataTypes("PH");

            new DSDataTypes("PH", "PL", "MV", "P");

            new DSDataTypes(new[] { "PH" });

            var request = new DSDataRequest
            {
                Instrument = new DSInstrument("VOD"),
                DataTypes = new DSDataTypes("PL", "PH"),
                Date = new DSTimeSeriesDate(
                        DSDateType.Relative(-30),
                        DSDateType.Relative(-10),
                        DSDateFrequency.Daily)
            };

            var response = DSClient.DataService.GetData(request);

            // this value should be double[].
            response["PL"]["VOD"].GetValue<double[]>();
            response["PH"]["VOD"].GetValue<double[]>();

            // more complicated way
            foreach (var dataTypeValue in response.DataTypeValues)
            {
                Trace.WriteLine(string.Format("----DataType: {0}", dataTypeValue.DataType));
                foreach (var symbolValue in dataTypeValue.SymbolValues)
                {
                    Trace.WriteLine(string.Format("Symbol: {0}", symbolValue.Symbol));
                    Trace.WriteLine(string.Format("Value Type: {0}", symbolValue.Type));
                    // Values that are not arrays count as length 0; arrays report the length of
                    // their first dimension.
                    Trace.WriteLine(string.Format("Values Length: {0}",
                        symbolValue.Value is Array
                            ? (symbolValue.Value as Array).GetLength(0)
                            : 0));
                }
            }

            DSClient.ShutDown();
            #endregion
        }

        /// <summary>
        /// Parsing ignores case. Null, empty or unparseable text gives defaultVal. T is only
        /// constrained to struct, so a non-enum T makes Enum.Parse throw, and that is also caught
        /// and returns defaultVal. Numeric text such as "3" parses even when no member has that
        /// value.
        /// </summary>
        [DebuggerStepThrough]
        public static T ParseEnum<T>(this string value, T defaultVal)
            where T : struct // System.Enum
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultVal;
            }

            try
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            catch (Exception)
            {
                return defaultVal;
            }
        }

        /// <summary>
        /// Only "true" or "false" in any case parse; text such as "yes" or "1" gives defaultVal.
        /// </summary>
        [DebuggerStepThrough]
        public static bool ParseBool(this string value, bool defaultVal)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultVal;
            }

            bool parsedValue;

            return bool.TryParse(value, out parsedValue) ? parsedValue : defaultVal;
        }

        /// <summary>
        /// Text that is not an integer, or one that overflows such as "3000000000", gives
        /// defaultVal.
        /// </summary>
        [DebuggerStepThrough]
        public static int ParseInt(this string value, int defaultVal)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultVal;
            }

            int parsedValue;

            return int.TryParse(value, out parsedValue) ? parsedValue : defaultVal;
        }

        /// <summary>
        /// For example, "00:05:00" gives five minutes, while "5" parses as five days, so a bare
        /// number means days.
        /// </summary>
        [DebuggerStepThrough]
        public static TimeSpan ParseTimeSpan(this string value, TimeSpan defaultVal)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultVal;
            }

            TimeSpan parsedValue;

            return TimeSpan.TryParse(value, out parsedValue) ? parsedValue : defaultVal;
        }

        /// <summary>
        /// An empty string is treated like null and replaced by defaultVal.
        /// </summary>
        [DebuggerStepThrough]
        public static string ParseString(this string value, string defaultVal)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultVal;
            }

            return value;
        }
    }
}
