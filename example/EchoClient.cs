/*
 * Gives the requester base the Trx bytes carried by each echo request and each echo response.
 */
using Google.Protobuf;
using org.ElvoMex.Internal;

namespace Example
{
    public class EchoClient : ClientRequester<EchoRequest, EchoResponse>
    {
        protected override ByteString GetTrx(EchoRequest request)
        {
            return request.Trx;
        }

        protected override ByteString GetTrx(EchoResponse response)
        {
            return response.Trx;
        }
    }
}
