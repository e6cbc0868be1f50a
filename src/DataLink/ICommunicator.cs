/*
 * A contract for a link that opens, closes and sends a request, then collects response bytes until
 * a predicate accepts them or a timeout runs out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RATCommunication.DataLink
{
    interface ICommunicator
    {
        bool Open();
        void Close();
        Task<List<byte>> RunQuery(List<byte> request, Predicate<List<byte>> validateQuery);
        Task<List<byte>> RunQuery(List<byte> request, Predicate<List<byte>> validateQuery, int timeout);
    }
}
