/*
 * Workflow activity that sends one HTTP request and yields the response message. CacheMetadata
 * declares the URI, content and optional header arguments to the runtime. BeginExecute builds a
 * new HttpClient and request from those arguments and starts the send, adapted to the activity's
 * begin/end pattern by ToAPM. EndExecute takes the finished task's result and, when
 * EnsureSuccessStatusCode is set, throws on a non-success status. Failures in either half get the
 * display name, URI and method added to the exception's Data before being rethrown.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Collections.Specialized;
using WelvaLix.ClassExtensions;

namespace WelvaLix.ActivityLibrary
{
    public sealed class SendHttpRequest : AsyncCodeActivity<HttpResponseMessage>
    {

        #region Arguments

        [Category("Input")]
        [RequiredArgument]
        [DefaultValue(null)]
        public InArgument<string> AddressUri { get; set; }

        [Category("Input")]
        [RequiredArgument]
        [DefaultValue(null)]
        public InArgument<HttpContent> Content { get; set; }

        [Category("Input")]
        [DefaultValue(null)]
        public InArgument<NameValueCollection> Headers { get; set; }

        [Category("Input")]
        public HttpMethods Method { get; set; }

        /// <summary>
        /// Timeout for the whole send on the per-request HttpClient; the constructor sets 100
        /// seconds.
        /// </summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// When true (the constructor's default), EndExecute turns a non-success status into an
        /// HttpRequestException instead of returning the response.
        /// </summary>
        public bool EnsureSuccessStatusCode { get; set; }

        #endregion

        #region Constructors

        public SendHttpRequest()
            : base()
        {
            this.Timeout = TimeSpan.FromSeconds(100);
            this.EnsureSuccessStatusCode = true;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Registers the arguments explicitly: Content and AddressUri as required and Headers as
        /// optional, matching their attributes.
        /// </summary>
        protected override void CacheMetadata(CodeActivityMetadata metadata)
        {
            var argContent = new RuntimeArgument("Content", typeof(HttpContent), ArgumentDirection.In, true);
            metadata.Bind(this.Content, argContent);

            var argUri = new RuntimeArgument("AddressUri", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(this.AddressUri, argUri);

            var argHeaders = new RuntimeArgument("Headers", typeof(NameValueCollection), ArgumentDirection.In, false);
            metadata.Bind(this.Headers, argHeaders);

            metadata.SetArgumentsCollection(new Collection<RuntimeArgument>()
            {
                argUri,
                argContent,
                argHeaders
            });
        }

        protected override IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state)
        {
            try
            {
                var httpClient = new HttpClient() { Timeout = this.Timeout };

                // new Uri throws UriFormatException for relative or malformed text, which the
                // catch below annotates and rethrows.
                httpClient.BaseAddress = new Uri(this.AddressUri.Get(context));
                
                // The enum name becomes the verb text, so HttpMethods.PUT sends "PUT".
                var request = new HttpRequestMessage(new HttpMethod(this.Method.ToString()), this.AddressUri.Get(context));

                request.Content = this.Content.Get(context);
                // The Headers argument may be unbound or may evaluate to null, so both are checked
                // before iterating.
                if (this.Headers != null && this.Headers.Get(context) != null)
                {
                    var headers = this.Headers.Get(context);
                    foreach (string key in headers.Keys)
                    {
                        // headers[key] joins repeated values with commas; content headers such as
                        // Content-Type are rejected by request headers and belong on the Content
                        // object.
                        request.Headers.Add(key, headers[key]);
                    }
                }

                // ResponseContentRead makes the task complete only after the body is buffered;
                // ToAPM gives the runtime an IAsyncResult carrying its state and calls back on
                // completion.
                return httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead).ToAPM(callback, state);
            }
            catch (Exception ex)
            {
                ex.Data.Add("Location", this.DisplayName);
                ex.Data.Add("Uri", this.AddressUri.Get(context));
                ex.Data.Add("Method", this.Method.ToString());
                throw;
            }
        }

        protected override HttpResponseMessage EndExecute(AsyncCodeActivityContext context, IAsyncResult result)
        {
            try
            {
                // The IAsyncResult is the task produced by ToAPM, so it can be cast back; a
                // faulted send surfaces here as an AggregateException.
                var response = ((System.Threading.Tasks.Task<HttpResponseMessage>)result).Result;
                if (this.EnsureSuccessStatusCode)
                    response.EnsureSuccessStatusCode();
                return response;
            }
            catch (AggregateException aex)
            {
                aex.Data.Add("Location", this.DisplayName);
                aex.Data.Add("Uri", this.AddressUri.Get(context));
                aex.Data.Add("Method", this.Method.ToString());
                // Rethrows the first inner exception, so callers see the HttpRequestException or
                // TaskCanceledException rather than the wrapper.
                throw aex.InnerException;
            }
            catch (Exception ex)
            {


                // Reached for failures raised outside the task, such as the HttpRequestException
                // from EnsureSuccessStatusCode.
                ex.Data.Add("Location", this.DisplayName);
                ex.Data.Add("Uri", this.AddressUri.Get(context));
                ex.Data.Add("Method", this.Method.ToString());
                throw;
            }
        }

        #endregion

    }
}
