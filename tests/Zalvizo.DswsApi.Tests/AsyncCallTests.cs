/*
 * Checks the client's asynchronous data-service calls against the local service that
 * ServiceFixture runs, in both the Begin/End form and the event-based form with Completed events,
 * over the same transports as the blocking tests. Each test first calls _service.Use with a
 * transport and then changes DSClient.Options, which are static and shared by every test in the
 * process. Completed turns a Begin call into the IAsyncResult its callback received, and Raised
 * turns an event-based call into the event arguments it raised; both wait at most Timeout.
 * Failures are checked through the DSException code that End throws or that the event's Error
 * carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Zalvizo.DswsApi.Tests
{
    /// <summary>
    /// In the "Service" collection these tests share the one ServiceFixture, and xUnit does not run
    /// them in parallel with other tests of that collection. This matters because the client
    /// options they change are static.
    /// </summary>
    [Collection("Service")]
    public class AsyncCallTests
    {
        /// <summary>
        /// Upper bound on each wait for a callback or an event, so a call that never completes
        /// fails its test after 30 seconds instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly ServiceFixture _service;

        public AsyncCallTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The same three endpoint types as BlockingCallTests: the default one, REST with XML and
        /// REST with JSON.
        /// </summary>
        public static IEnumerable<object[]> Transports
        {
            get { return BlockingCallTests.Transports; }
        }

        /// <summary>
        /// Asks for a monthly series from two months back to today, which gives three dates and
        /// three values per symbol and datatype, as the tests assert. The symbol doubles as the
        /// tag, so a response can be matched to its request.
        /// </summary>
        static DSDataRequest Series(string symbol, params string[] datatypes)
        {
            return new DSDataRequest
            {
                Instrument = new DSInstrument(symbol),
                DataTypes = new DSDataTypes(datatypes),
                Date = new DSTimeSeriesDate(DSDateType.Relative(-2, DSDateFrequency.Monthly), DSDateType.Literal(DSDateLiterals.Today), DSDateFrequency.Monthly),
                Tag = symbol
            };
        }

        /// <summary>
        /// Runs a Begin call and waits for its callback, which must carry the caller's state.
        /// </summary>
        static IAsyncResult Completed(Func<AsyncCallback, object, IAsyncResult> begin)
        {
            IAsyncResult completed = null;
            var done = new ManualResetEventSlim();
            // The result handed to the callback, not the one begin returns, is what gets passed on
            // to End. The callback may run on another thread, and done.Wait blocks this thread
            // until it has.
            begin(result => { completed = result; done.Set(); }, "caller state");
            Assert.True(done.Wait(Timeout), "the callback was not called");
            // The state object given to begin must come back unchanged on the result the callback
            // receives.
            Assert.Equal("caller state", completed.AsyncState);
            return completed;
        }

        /// <summary>
        /// Starts an event-based call and waits for its Completed event.
        /// </summary>
        static T Raised<T>(Action<EventHandler<T>> subscribe, Action<EventHandler<T>> unsubscribe, Action start) where T : EventArgs
        {
            T raised = null;
            var done = new ManualResetEventSlim();
            EventHandler<T> handler = (sender, args) => { raised = args; done.Set(); };
            subscribe(handler);
            try
            {
                start();
                Assert.True(done.Wait(Timeout), "the Completed event was not raised");
                return raised;
            }
            finally
            {
                // Unsubscribing in finally keeps this handler from staying on the service object
                // and being called by a later call, also when the wait fails.
                unsubscribe(handler);
            }
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void BeginEndLogon(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            var service = DSClient.DataServiceAsync;
            // A successful logon leaves its token in the options, where the next line looks for
            // it.
            service.EndLogon(Completed((callback, state) => service.BeginLogon(callback, state)));
            Assert.False(string.IsNullOrEmpty(DSClient.Options.CurrentTokenValue));

            DSClient.Options.Password = "wrong";
            // With a wrong password the callback still comes; the failure only surfaces when End
            // is called.
            var failed = Completed((callback, state) => service.BeginLogon(callback, state));
            Assert.Equal("InvalidCredentials", Assert.Throws<DSException>(() => service.EndLogon(failed)).Code);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void LogonAsync(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            var service = DSClient.DataServiceAsync;
            var args = Raised<IDSDataServiceAsync.LogonCompletedEventArgs>(h => service.LogonCompleted += h, h => service.LogonCompleted -= h, () => service.LogonAsync("mine"));
            Assert.Null(args.Error);
            // UserState carries the object passed to LogonAsync, on success and on failure alike.
            Assert.Equal("mine", args.UserState);
            Assert.False(string.IsNullOrEmpty(DSClient.Options.CurrentTokenValue));

            DSClient.Options.Password = "wrong";
            args = Raised<IDSDataServiceAsync.LogonCompletedEventArgs>(h => service.LogonCompleted += h, h => service.LogonCompleted -= h, () => service.LogonAsync("mine"));
            // In the event-based form the error is delivered in the event arguments instead of
            // being thrown.
            Assert.Equal("InvalidCredentials", Assert.IsType<DSException>(args.Error).Code);
        }

        [Fact]
        public void LogonAsyncReportsAnAnswerItCannotRead()
        {
            _service.Use(DSEndPointTypes.RestXml);
            // This address answers every method with Ping's key-value list, which is no token response.
            DSClient.Options.Advanced.ServiceUri = new Uri(_service.ServiceUri + "/rest/Ping?then=");
            var service = DSClient.DataServiceAsync;
            var args = Raised<IDSDataServiceAsync.LogonCompletedEventArgs>(h => service.LogonCompleted += h, h => service.LogonCompleted -= h, () => service.LogonAsync("mine"));
            // An answer that can't be read as a token response still raises Completed, with a
            // DSException as Error and the user state kept.
            Assert.IsType<DSException>(args.Error);
            Assert.Equal("mine", args.UserState);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void BeginEndGetDataLogsOnFirst(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            var service = DSClient.DataServiceAsync;
            // No Logon call comes first, so this call has to log on by itself before the request
            // goes out. The monthly series gives three PH values and three dates.
            var response = service.EndGetData(Completed((callback, state) => service.BeginGetData(Series("VOD", "PL", "PH"), callback, state)));
            Assert.Equal(3, response["PH"]["VOD"].GetValue<double[]>().Length);
            Assert.Equal(3, response.Dates.Length);

            // With the token in hand the request goes straight out.
            Assert.Equal("SAP", service.EndGetData(Completed((callback, state) => service.BeginGetData(Series("SAP", "P"), callback, state))).Tag);

            // Ended before the automatic logon finished: the callback still comes once, with the data.
            _service.Use(endPointType);
            // Interlocked is used because the callback runs on another thread. End is called at
            // once, without waiting for the callback.
            int calls = 0;
            var early = service.BeginGetData(Series("VOD", "PL"), result => Interlocked.Increment(ref calls), null);
            Assert.Equal(3, service.EndGetData(early)["PL"]["VOD"].GetValue<double[]>().Length);
            // The pause lets a second, late callback be counted before the check that there was
            // exactly one.
            Thread.Sleep(500);
            Assert.Equal(1, calls);

            _service.Use(endPointType);
            DSClient.Options.Password = "wrong";
            // Automatic logon with a wrong password makes the data call fail; the callback still
            // comes, and End throws the logon's InvalidCredentials fault.
            var failed = Completed((callback, state) => service.BeginGetData(Series("VOD", "PL"), callback, state));
            Assert.Equal("InvalidCredentials", Assert.Throws<DSException>(() => service.EndGetData(failed)).Code);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataAsync(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            // Profile level 1 makes the response options carry DswsApi.TimeTaken, which is checked
            // below.
            DSClient.Options.Advanced.ProfileLevel = 1;
            var service = DSClient.DataServiceAsync;
            var args = Raised<IDSDataServiceAsync.GetDataCompletedEventArgs>(h => service.GetDataCompleted += h, h => service.GetDataCompleted -= h,
                () => service.GetDataAsync(Series("MSFT", "PL"), "mine"));
            Assert.Null(args.Error);
            Assert.Equal("mine", args.UserState);
            Assert.Equal(3, args.Result["PL"]["MSFT"].GetValue<double[]>().Length);
            Assert.IsType<TimeSpan>(args.ResponseOptions["DswsApi.TimeTaken"]);

            _service.Use(endPointType);
            // With automatic logon off, the request goes out without logging on and the service
            // answers with InvalidToken.
            DSClient.Options.Advanced.DonotAutoLogon = true;
            args = Raised<IDSDataServiceAsync.GetDataCompletedEventArgs>(h => service.GetDataCompleted += h, h => service.GetDataCompleted -= h,
                () => service.GetDataAsync(Series("MSFT", "PL"), "mine"));
            Assert.Equal("InvalidToken", Assert.IsType<DSException>(args.Error).Code);
            Assert.Equal("mine", args.UserState);
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void BeginEndGetDataBundle(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            var service = DSClient.DataServiceAsync;
            var requests = new[] { Series("VOD", "P"), Series("AAPL", "P"), Series("GSK", "P") };
            var responses = service.EndGetDataBundle(Completed((callback, state) => service.BeginGetDataBundle(requests, callback, state)));
            // The responses come back in the same order as the requests.
            Assert.Equal(new[] { "VOD", "AAPL", "GSK" }, responses.Select(x => x["P"].SymbolValues.Single().Symbol));
        }

        [Theory]
        [MemberData(nameof(Transports))]
        public void GetDataBundleAsyncInRounds(DSEndPointTypes endPointType)
        {
            _service.Use(endPointType);
            // Without this setting, eight requests of two datatypes each are refused as over the
            // limit (see BlockingCallTests.GetDataBundleOverTheLimit). With it the call goes
            // through, and the tags show the requests' order is kept.
            DSClient.Options.Advanced.MaxRequestsInDataBundle = ServiceFixture.ItemLimit;
            var service = DSClient.DataServiceAsync;
            var symbols = new[] { "VOD", "BARC", "HSBA", "BP.", "SHEL", "AZN", "ULVR", "GSK" };
            var args = Raised<IDSDataServiceAsync.GetDataBundleCompletedEventArgs>(h => service.GetDataBundleCompleted += h, h => service.GetDataBundleCompleted -= h,
                () => service.GetDataBundleAsync(symbols.Select(x => Series(x, "PL", "PH")).ToArray(), "mine"));
            Assert.Null(args.Error);
            Assert.Equal("mine", args.UserState);
            Assert.Equal(symbols, args.Result.Select(x => x.Tag));

            // A single request naming all eight symbols is still refused with InvalidArgument,
            // even with the bundle setting in place.
            var tooLarge = new DSDataRequest { Instrument = new DSInstrument(symbols), DataTypes = new DSDataTypes("PL", "PH") };
            args = Raised<IDSDataServiceAsync.GetDataBundleCompletedEventArgs>(h => service.GetDataBundleCompleted += h, h => service.GetDataBundleCompleted -= h,
                () => service.GetDataBundleAsync(new[] { tooLarge }, "mine"));
            Assert.Equal("InvalidArgument", Assert.IsType<DSException>(args.Error).Code);
        }
    }
}
