/*
 * An example of the library in use, the way a user's program calls it. It reads its settings from
 * App.config, trusts the certificate of the stand-in service (stubs/DswsService) whose thumbprint
 * it is given, then pings the service, logs on and fetches data with the blocking and the
 * event-based calls, printing what it gets back.
 * Usage: mono DswsApi.Example.exe THUMBPRINT   (the stand-in prints the thumbprint when it starts)
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using Zalvizo.DswsApi;

namespace DswsApi.Example
{
    internal static class Program
    {
        /// <summary>
        /// Main returns 2 when it is not given exactly one argument and 0 once every call has run;
        /// nothing here catches exceptions, so a failing service call ends the program before
        /// ShutDown.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: mono DswsApi.Example.exe THUMBPRINT-OF-THE-SERVICE-CERTIFICATE");
                return 2;
            }
            string thumbprint = args[0];
            // The callback accepts a certificate that passes normal validation, or one whose hex
            // hash matches the given thumbprint in any letter case. It is process-wide and is set
            // before the first service call, so that first HTTPS connection is already checked by
            // it.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || (certificate != null && string.Equals(certificate.GetCertHashString(), thumbprint, StringComparison.OrdinalIgnoreCase));

            DSClient.Options.Advanced.ConfigureTracing(SourceLevels.Information, new ConsoleTraceListener());
            DSClient.Init();
            Console.WriteLine("Transport: {0}, compression {1}", DSClient.Options.EndPointType, DSClient.Options.EndPointBehavior.UseCompression ? "on" : "off");

            DSClient.DataService.Ping();
            Console.WriteLine("Ping: the service answers");

            DSClient.DataService.Logon();
            // The token is only printed after Logon has returned, since that call is what produces
            // it.
            Console.WriteLine("Logon: token {0}", DSClient.Options.CurrentTokenValue);

            // One request for two instruments and two datatypes over a daily series that runs from
            // four days back (Relative(-4)) to today.
            var request = new DSDataRequest
            {
                Instrument = new DSInstrument("VOD", "BARC"),
                DataTypes = new DSDataTypes("PL", "PH"),
                Date = new DSTimeSeriesDate(DSDateType.Relative(-4), DSDateType.Literal(DSDateLiterals.Today), DSDateFrequency.Daily)
            };
            Console.WriteLine("GetData:");
            Print(DSClient.DataService.GetData(request));

            var bundle = new[]
            {
                new DSDataRequest { Instrument = new DSInstrument("MSFT"), DataTypes = new DSDataTypes("P"), Date = new DSSnapshotDate(DSDateType.Literal(DSDateLiterals.Today)) },
                new DSDataRequest
                {
                    Instrument = new DSInstrument("LUSTECH", DSInstrumentProperties.IsList),
                    DataTypes = new DSDataTypes("MV"),
                    Date = new DSTimeSeriesDate(DSDateType.Relative(-2, DSDateFrequency.Monthly), DSDateType.Literal(DSDateLiterals.Today), DSDateFrequency.Monthly),
                    Properties = new DSDataRequestProperties(DSDataRequestPropertyTypes.ReturnCurrency | DSDataRequestPropertyTypes.ReturnInstrumentExpandedName)
                }
            };
            // Each response in the bundle is printed on its own with its own heading, in the order
            // the enumeration yields them.
            foreach (var response in DSClient.DataService.GetDataBundle(bundle))
            {
                Console.WriteLine("GetDataBundle:");
                Print(response);
            }

            // The handler is attached before GetDataAsync is called, so a completion that arrives
            // quickly cannot be missed. The ManualResetEvent lets Main block until the handler has
            // run.
            var completed = new ManualResetEvent(false);
            DSClient.DataServiceAsync.GetDataCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    Console.WriteLine("GetDataAsync ({0}) failed: {1}", e.UserState, e.Error.Message);
                }
                else
                {
                    Console.WriteLine("GetDataAsync ({0}):", e.UserState);
                    Print(e.Result);
                }
                // Set is reached on both the error path and the success path, so the wait below
                // ends either way.
                completed.Set();
            };
            // The string passed here comes back to the handler as e.UserState, which identifies
            // the call in its output.
            DSClient.DataServiceAsync.GetDataAsync(request, "async request");
            // Main waits at most one minute. On a timeout it only reports it and goes on to
            // ShutDown.
            if (!completed.WaitOne(TimeSpan.FromMinutes(1)))
            {
                Console.WriteLine("GetDataAsync did not complete");
            }

            DSClient.ShutDown();
            return 0;
        }

        /// <summary>
        /// Dates can be null, and the dates line is then skipped. SymbolNames can also be null, and
        /// each symbol then prints without a name.
        /// </summary>
        private static void Print(DSDataResponse response)
        {
            if (response.Dates != null)
            {
                Console.WriteLine("  dates: {0}", string.Join(", ", response.Dates.Select(x => x.ToString("yyyy-MM-dd"))));
            }
            foreach (var datatype in response.DataTypeValues)
            {
                foreach (var symbol in datatype.SymbolValues)
                {
                    // The output is datatype, symbol, an optional name and an optional currency in
                    // brackets, then the values. An error value is printed as its message string,
                    // and any other value as a comma-separated array, for example "  PL VOD (GBP):
                    // 101.5, 102.1".
                    Console.WriteLine("  {0} {1}{2}{3}: {4}", datatype.DataType, symbol.Symbol,
                        response.SymbolNames == null ? "" : " " + response.SymbolNames.Where(x => x.Key == symbol.Symbol).Select(x => x.Value).FirstOrDefault(),
                        symbol.Currency == null ? "" : " (" + symbol.Currency + ")",
                        symbol.Type == DSSymbolResponseValueType.Error ? symbol.GetValue<string>() : string.Join(", ", symbol.GetValue<double[]>()));
                }
            }
        }
    }
}
