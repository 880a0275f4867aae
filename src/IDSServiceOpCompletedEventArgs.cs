/*
 * Completion arguments of the event-based service calls (GetTokenAsync, GetDataAsync and
 * GetDataBundleAsync). The SOAP client builds them from the object[] results of its Begin/End
 * pair, the REST client from a typed result. Result does not throw on an error: it is then null.
 */
using System;
using System.ComponentModel;

namespace Zalvizo.DswsApi
{
    internal sealed class IDSServiceOpCompletedEventArgs<T> : AsyncCompletedEventArgs
    {
        private readonly T _result;

        public IDSServiceOpCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState)
            : this(results != null && results.Length > 0 ? (T)results[0] : default(T), error, cancelled, userState)
        {
        }

        public IDSServiceOpCompletedEventArgs(T result, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            _result = result;
        }

        public T Result
        {
            get { return _result; }
        }
    }
}
