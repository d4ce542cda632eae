// Stand-in for the Windows Runtime app-service types of Windows.ApplicationModel.AppService, which need Windows
// itself. The connection stands for the app at the other end of the channel: a message it sends is raised as a
// request on the same connection, and the handler's response completes the send.
using System;
using System.Threading.Tasks;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// The channel over which the app sends its requests.
    /// </summary>
    public sealed class AppServiceConnection
    {
        /// <summary>
        /// Raised for each request that arrives on the connection.
        /// </summary>
        public event Action<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        /// <summary>
        /// Send a message; completes with the response that the handler of RequestReceived sends.
        /// </summary>
        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            // Unlike Windows, where the message reaches another app over an opened connection,
            // this raises it synchronously on itself. It never completes unless a handler
            // responds.
            var request = new AppServiceRequest(message);
            RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(request));
            return request.Response.Task;
        }
    }

    /// <summary>
    /// The arguments of RequestReceived.
    /// </summary>
    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        /// <summary>
        /// The request that arrived.
        /// </summary>
        public AppServiceRequest Request { get; }
    }

    /// <summary>
    /// A request that arrived, answered with SendResponseAsync.
    /// </summary>
    public sealed class AppServiceRequest
    {
        internal readonly TaskCompletionSource<AppServiceResponse> Response = new TaskCompletionSource<AppServiceResponse>();

        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        /// <summary>
        /// The message that was sent.
        /// </summary>
        public ValueSet Message { get; }

        /// <summary>
        /// Answer the request.
        /// </summary>
        public Task SendResponseAsync(ValueSet message)
        {
            Response.TrySetResult(new AppServiceResponse(message));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The answer to a sent message.
    /// </summary>
    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(ValueSet message)
        {
            Message = message;
        }

        /// <summary>
        /// The message that the handler answered.
        /// </summary>
        public ValueSet Message { get; }
    }
}
