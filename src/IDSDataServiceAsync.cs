/*
 * Declares the asynchronous calls of a data service client in two styles: Begin/End pairs built on
 * IAsyncResult, and event-based calls that report completion through the LogonCompleted,
 * GetDataCompleted and GetDataBundleCompleted events. Each public call forwards to a protected
 * abstract Impl method, and overloads without request options pass null. The nested event-argument
 * classes hold the raw result array they are given and expose the response in slot 0 and any
 * response options in slot 1. The On... methods raise the events for subscribers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Zalvizo.DswsApi
{
    public abstract class IDSDataServiceAsync : IDSDataServiceBase
    {
        /// <summary>
        /// Logon completion carries only the error, cancellation flag and user state; no result
        /// value is exposed.
        /// </summary>
        public class LogonCompletedEventArgs : AsyncCompletedEventArgs
        {
            internal LogonCompletedEventArgs(Exception exception, bool cancelled, object userState)
                : base(exception, cancelled, userState)
            {
            }
        }

        public class GetDataCompletedEventArgs : AsyncCompletedEventArgs
        {
            /// <summary>
            /// Slot 0 must hold the DSDataResponse; slot 1 may hold a response-options dictionary.
            /// </summary>
            private object[] _results;
            
            internal GetDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
                : base(exception, cancelled, userState)
            {
                this._results = results;
            }

            public DSDataResponse Result
            {
                get 
                {
                    // RaiseExceptionIfNecessary throws InvalidOperationException if the call was
                    // cancelled, or a TargetInvocationException wrapping the stored error, so
                    // Result is never read from a failed call.
                    RaiseExceptionIfNecessary();
                    // Slot 0 is cast directly, so the code creating these arguments must place a
                    // DSDataResponse there.
                    return (DSDataResponse)this._results[0];
                }
            }

            public IDictionary<string, object> ResponseOptions
            {
                get
                {
                    RaiseExceptionIfNecessary();
                    // Yields null when the array has only one slot or slot 1 is not a dictionary,
                    // e.g. results {response} gives null.
                    return (this._results.Length>1 && this._results[1] is IDictionary<string, object>) ? (IDictionary<string, object>)this._results[1] : null;
                }
            }
        }

        public class GetDataBundleCompletedEventArgs : AsyncCompletedEventArgs
        {
            /// <summary>
            /// Same layout as the single-request arguments, but slot 0 holds the sequence of
            /// responses.
            /// </summary>
            private object[] _results;

            internal GetDataBundleCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
                : base(exception, cancelled, userState)
            {
                this._results = results;
            }

            public IEnumerable<DSDataResponse> Result
            {
                get
                {
                    RaiseExceptionIfNecessary();
                    // The sequence is returned as stored, without copying or checking its
                    // elements.
                    return (IEnumerable<DSDataResponse>)this._results[0];
                }
            }

            public IDictionary<string, object> ResponseOptions
            {
                get
                {
                    RaiseExceptionIfNecessary();
                    return (this._results.Length > 1 && this._results[1] is IDictionary<string, object>) ? (IDictionary<string, object>)this._results[1] : null;
                }
            }
        }

        /// <summary>
        /// Subclasses implement each operation three ways: event-based, Begin and End;
        /// requestOptions may arrive as null from the shorter overloads.
        /// </summary>
        protected abstract void LogonAsyncImpl(IDictionary<string, object> requestOptions, object userState);
        protected abstract IAsyncResult BeginLogonImpl(IDictionary<string, object> requestOptions, AsyncCallback callback, object asyncState);
        protected abstract IDictionary<string, object> EndLogonImpl(IAsyncResult result);

        protected abstract IAsyncResult BeginGetDataImpl(DSDataRequest request, IDictionary<string, object> requestOptions, AsyncCallback callback, object asyncState);
        /// <summary>
        /// End methods hand back both the response and any options the service returned through the
        /// out parameter.
        /// </summary>
        protected abstract DSDataResponse EndGetDataImpl(IAsyncResult result, out IDictionary<string, object> responseOptions);
        protected abstract void GetDataAsyncImpl(DSDataRequest request, IDictionary<string, object> requestOptions, object userState);

        /// <summary>
        /// The bundle variants take several requests in one call and return one sequence of
        /// responses.
        /// </summary>
        protected abstract IAsyncResult BeginGetDataBundleImpl(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, AsyncCallback callback, object asyncState);
        protected abstract IEnumerable<DSDataResponse> EndGetDataBundleImpl(IAsyncResult result, out IDictionary<string, object> responseOptions);
        protected abstract void GetDataBundleAsyncImpl(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, object userState);

        public IAsyncResult BeginLogon(AsyncCallback callback, object asyncState)
        {
            // Passes null options, so the Impl must accept a missing options dictionary.
            return this.BeginLogon(null, callback, asyncState);
        }

        public IAsyncResult BeginLogon(IDictionary<string, object> requestOptions, AsyncCallback callback, object asyncState)
        {
            return this.BeginLogonImpl(requestOptions, callback, asyncState);
        }

        public IDictionary<string, object> EndLogon(IAsyncResult result)
        {
            // Returns whatever options dictionary the logon Impl produces for the given result.
            return this.EndLogonImpl(result);
        }

        public void LogonAsync(object userState)
        {
            this.LogonAsync(null, userState);
        }

        public void LogonAsync(IDictionary<string, object> requestOptions, object userState)
        {
            this.LogonAsyncImpl(requestOptions, userState);
        }

        public IAsyncResult BeginGetData(DSDataRequest request, AsyncCallback callback, object asyncState)
        {
            return this.BeginGetData(request, null, callback, asyncState);
        }

        public DSDataResponse EndGetData(IAsyncResult result)
        {
            IDictionary<string, object> responseOptions = null;
            // The response options are obtained but discarded; callers needing them use the
            // two-argument overload.
            return this.EndGetData(result, out responseOptions);
        }

        public IAsyncResult BeginGetData(DSDataRequest request, IDictionary<string, object> requestOptions, AsyncCallback callback, object asyncState)
        {
            return this.BeginGetDataImpl(request, requestOptions, callback, asyncState);
        }

        public DSDataResponse EndGetData(IAsyncResult result, out IDictionary<string, object> responseOptions)
        {
            // The out parameter receives whatever options EndGetDataImpl sets.
            return this.EndGetDataImpl(result, out responseOptions);
        }

        public void GetDataAsync(DSDataRequest request, object userState)
        {
            this.GetDataAsync(request, null, userState);
        }

        public void GetDataAsync(DSDataRequest request, IDictionary<string, object> requestOptions, object userState)
        {
            this.GetDataAsyncImpl(request, requestOptions, userState);
        }

        public IAsyncResult BeginGetDataBundle(IEnumerable<DSDataRequest> requests, AsyncCallback callback, object asyncState)
        {
            return this.BeginGetDataBundle(requests, null, callback, asyncState);
        }

        public IEnumerable<DSDataResponse> EndGetDataBundle(IAsyncResult result)
        {
            IDictionary<string, object> responseOptions = null;
            // As with EndGetData, the options returned for the bundle are dropped here.
            return this.EndGetDataBundle(result, out responseOptions);
        }

        public IAsyncResult BeginGetDataBundle(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, AsyncCallback callback, object asyncState)
        {
            return this.BeginGetDataBundleImpl(requests, requestOptions, callback, asyncState);
        }

        public IEnumerable<DSDataResponse> EndGetDataBundle(IAsyncResult result, out IDictionary<string, object> responseOptions)
        {
            return this.EndGetDataBundleImpl(result, out responseOptions);
        }

        public void GetDataBundleAsync(IEnumerable<DSDataRequest> requests, object userState)
        {
            this.GetDataBundleAsync(requests, null, userState);
        }

        public void GetDataBundleAsync(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, object userState)
        {
            // Completion of this call is reported through GetDataBundleCompleted, not through a
            // return value.
            this.GetDataBundleAsyncImpl(requests, requestOptions, userState);
        }

        /// <summary>
        /// Events for the event-based calls; handlers receive the arguments built from the finished
        /// call.
        /// </summary>
        public event EventHandler<LogonCompletedEventArgs> LogonCompleted;
        public event EventHandler<GetDataCompletedEventArgs> GetDataCompleted;
        public event EventHandler<GetDataBundleCompletedEventArgs> GetDataBundleCompleted;

        protected virtual void OnLogonCompleted(LogonCompletedEventArgs e)
        {
            // With no subscribers the call does nothing; overrides can add handling before or
            // instead of raising.
            if (this.LogonCompleted != null)
            {
                this.LogonCompleted(this, e);
            }
        }

        protected virtual void OnGetDataCompleted(GetDataCompletedEventArgs e)
        {
            // The arguments are passed on unchanged, so a handler reading Result triggers the
            // stored error check.
            if (this.GetDataCompleted != null)
            {
                this.GetDataCompleted(this, e);
            }
        }

        protected virtual void OnGetDataBundleCompleted(GetDataBundleCompletedEventArgs e)
        {
            // Raises the bundle event with this instance as sender.
            if (this.GetDataBundleCompleted != null)
            {
                this.GetDataBundleCompleted(this, e);
            }
        }
    }
}
