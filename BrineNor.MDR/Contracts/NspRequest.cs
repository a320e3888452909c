/*
 * Carries the identifier that SendNspRequest escapes into the status URL path.
 */
namespace BrineNor.MDR.Contracts
{
    public class NspRequest
    {
        public string NspId { get; set; }
    }
}
