/*
 * Holds a request's bytes and its response bytes, which the constructor sets once and exposes
 * read-only.
 */
using System.Collections.Generic;

namespace RATCommunication.DataLink
{
    class QueryEventArgs
    {
        public QueryEventArgs(List<byte> request, List<byte> response)
        {
            Request = request;
            Response = response;
        }

        public List<byte> Request { get; }
        public List<byte> Response { get; }
    }
}
