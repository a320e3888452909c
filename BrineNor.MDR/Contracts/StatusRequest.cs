/*
 * Holds the request id that SendStatusRequest places, as given, into the status URL path.
 */
namespace BrineNor.MDR.Contracts
{
    public class StatusRequest
    {
        public string RequestId { get; set; }
    }
}
