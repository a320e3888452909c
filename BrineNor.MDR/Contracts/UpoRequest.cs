/*
 * Holds the request id that SendUpoRequest places into the UPO URL path.
 */
namespace BrineNor.MDR.Contracts
{
    public class UpoRequest
    {
        public string RequestId { get; set; }
        public string Type { get; set; } = "xml";
    }
}
