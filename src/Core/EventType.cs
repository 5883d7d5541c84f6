/*
 * Lists an exception kind and a request and response pair for each hotel operation.
 */
namespace Core
{
    public enum EventType
    {
        Exception,
        SearchRequest,
        SearchResponse,
        PriceRequest,
        PriceResponse,
        CheckRateRequest,
        CheckRateResponse,
        BookRequest,
        BookResponse,
        CancelRequest,
        CancelResponse
    }
}
