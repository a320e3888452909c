/*
 * Reads the status and receipt of a JPK sent earlier, through the client pair built by
 * JpkDoc.Connect, so Connect must run first. GetStatus and GetStatusDA each query one client and
 * pass the answer to result, which sets all five properties together. GetUpoDA returns WebClient's
 * string instead and leaves the properties as they were.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using BrineNor.JPK.Contracts;
using BrineNor.JPK.Interfaces;
using BrineNor.JPK.Services;

namespace BrineNor.JPK
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.JPK.Upo.1")]
    [Guid("DD0CB255-AF04-4AB5-B423-81A0FBF20FCF")]
    public class JpkUpo : IJpkUpo
    {
        private WebAPIClient cli;
        private WebAPIClientDA cliDA;

        #region IJpkUpo members

        public int Code { get; private set; }
        public string Description { get; private set; }
        public string Details { get; private set; }
        public string Upo { get; private set; }
        public DateTime Timestamp { get; private set; }

        public void Connect(string gate)
        {
            JpkDoc.Connect(gate, out cli, out cliDA);
        }

        public void GetStatus(string referenceNumber)
        {
            StatusResponse resp = cli.SendStatusRequest(new StatusRequest { ReferenceNumber = referenceNumber });
            result(resp.Code, resp.Description, resp.Details, resp.Upo, resp.Timestamp);
        }

        public void GetStatusDA(string refid)
        {
            GetStatusResponse resp = cliDA.GetStatus(new GetStatusRequest { ReferenceNumber = refid });
            // Falls back to the message and error list joined by JpkDoc.Describe when the response
            // has no Description.
            result(resp.Code, resp.Description ?? JpkDoc.Describe(resp.Message, resp.Errors), resp.Details, resp.Upo, resp.Timestamp);
        }

        public string GetUpoDA(string refid)
        {
            return WebClient.GetUpo(refid);
        }

        #endregion

        private void result(int code, string description, string details, string upo, string timestamp)
        {
            Code = code;
            Description = description ?? "";
            Details = details ?? "";
            Upo = upo ?? "";
            // A null or empty timestamp becomes DateTime.MinValue; other text is parsed with
            // invariant culture and throws FormatException if it cannot be read.
            Timestamp = string.IsNullOrEmpty(timestamp) ? DateTime.MinValue : DateTime.Parse(timestamp, CultureInfo.InvariantCulture);
        }
    }
}
