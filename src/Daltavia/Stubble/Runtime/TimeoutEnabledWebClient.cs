/*
 * WebClient that applies one timeout both to waiting for a response and to reading or writing the
 * stream of each request it creates.
 */
#region Using Directives

using System;
using System.Net;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    internal class TimeoutEnabledWebClient : WebClient
    {
        #region Constants

        private const int DefaultTimeoutInMs = 5000;

        #endregion

        #region Properties

        /// <summary>
        /// Defaults to 5000 ms; TotalMilliseconds is truncated to an int when applied to a request.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMilliseconds(DefaultTimeoutInMs);

        #endregion

        #region Methods

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest webRequest = base.GetWebRequest(uri);
            if (webRequest != null)
            {
                //timeout is using milliseconds
                webRequest.Timeout = (int)Timeout.TotalMilliseconds;
                ((HttpWebRequest)webRequest).ReadWriteTimeout = (int)Timeout.TotalMilliseconds;
            }
            return webRequest;
        }

        #endregion
    }
}
