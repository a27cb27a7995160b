/*
 * Tracks pending requests by id. Register stores a new ClientRequest under the id that
 * GetRequestId takes from the request. ProcessResponse removes the entry whose id GetResponseId
 * reads from the response and completes it. Both functions must be set before either call.
 * ByteString keys compare by content.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;

namespace org.ElvoMex.Internal
{
    public class ClientRequestCollection<RQ, RS> : IDisposable
    {
        private readonly Dictionary<ByteString, ClientRequest<RS>> _requests = new Dictionary<ByteString, ClientRequest<RS>>();
        private readonly object _lock = new object();

        public Func<RQ, ByteString> GetRequestId { get; set; }
        public Func<RS, ByteString> GetResponseId { get; set; }

        public ClientRequest<RS> Register(RQ request)
        {
            ClientRequest<RS> holder = new ClientRequest<RS>();
            lock (_lock)
            {
                // A repeated id replaces the earlier holder, which then can no longer be completed
                // from here.
                _requests[GetRequestId(request)] = holder;
            }

            return holder;
        }

        public void ProcessResponse(RS response)
        {
            ByteString id = GetResponseId(response);
            ClientRequest<RS> holder;
            lock (_lock)
            {
                // A response with an unknown or already answered id is dropped.
                if (!_requests.Remove(id, out holder))
                    return;
            }

            holder.SetResponse(response);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Cleared holders stay incomplete.
                _requests.Clear();
            }
        }
    }

    public class ClientRequest<RS>
    {
        /// <summary>
        /// Written after Response or Error, so a reader that sees IsCompleted also sees the stored
        /// value.
        /// </summary>
        private volatile bool _isCompleted;

        public bool IsCompleted => _isCompleted;
        public RS Response { get; private set; }
        public Exception Error { get; private set; }

        public void SetResponse(RS response)
        {
            Response = response;
            _isCompleted = true;
        }

        public void SetError(Exception error)
        {
            Error = error;
            _isCompleted = true;
        }
    }
}
