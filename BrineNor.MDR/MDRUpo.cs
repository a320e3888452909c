/*
 * COM-visible entry point that takes a caller-supplied RefId, queries the request status, and then
 * downloads the UPO. Connect must run before GetUpo to create the WebAPIClient and choose the
 * host. Results appear in Status, StatusDescription and Upo. A status error or an HTTP failure
 * stops the call before the UPO download.
 */
namespace BrineNor.MDR
{
    using System;
    using System.Runtime.InteropServices;
    using BrineNor.MDR.Contracts;
    using BrineNor.MDR.Interfaces;
    using BrineNor.MDR.Services;
    using BrineNor.MDR.Utils;

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.MDR.Upo.1")]
    [Guid("ADD16333-1DF5-4534-B268-08D8160B86F9")]
    public class MDRUpo : IMDRUpo
    {
        private WebAPIClient cli;

        #region IMDRUpo members

        public void Connect(string gate)
        {
            cli = new WebAPIClient();
            // Same gate mapping as MDRDoc.Connect: "P" is the production host with certificate
            // checks, and every other value, null included, is the test host.
            switch (gate)
            {
                case "P": // Produkcja
                    cli.ServiceBaseUrl = "https://mdr.mf.gov.pl";
                    cli.IgnoreSslCertificateErrors = false;
                    break;
                default: // L(optional); T; S - test we wszystkich przypadkach
                    cli.ServiceBaseUrl = "https://mdr-testte.mf.gov.pl";
                    cli.IgnoreSslCertificateErrors = true;
                    break;
            }
        }

        public string RefId { get; set; }
        public string Status { get; private set; }
        public string StatusDescription { get; private set; }
        public string Upo { get; private set; }

        /// <summary>
        /// Returns true only when both the status query and the UPO download report KodBledu 0. Upo
        /// is not cleared at the start, so after a failed call it still holds any value from an
        /// earlier successful call.
        /// </summary>
        public bool GetUpo()
        {
            // Zapytanie o status
            Status = "";
            StatusDescription = "";
            try
            {
                StatusRequest reqStatus = new StatusRequest();
                // The RefId is sent exactly as the caller set it.
                reqStatus.RequestId = RefId;
                StatusResponse respStatus = cli.SendStatusRequest(reqStatus);
                if (respStatus.KodBledu != 0)
                {
                    RefId = respStatus.RequestId ?? "";
                    Status = respStatus.KodBledu.ToString("D");
                    StatusDescription = respStatus.OpisBledu + "\n" + respStatus.DodatkoweInformacje;
                    return false;
                }
                // RefId is overwritten by the server's RequestId, and the UPO step then uses that
                // value.
                RefId = respStatus.RequestId;
                Status = respStatus.Kod.ToString("D");
                // Any Kod, including one other than 200, lets the method continue to the UPO
                // request.
                StatusDescription = respStatus.Opis;
            }
            catch (WebAPIException ex)
            {
                Status = "HTTPError";
                StatusDescription = string.Format("{0} - {1}\n{2}", ex.HTTPStatus, ex.HTTPStatusDescription, ex.HTTPContent ?? "");
                return false;
            }
            catch (Exception)
            { throw; }
            // Zapytanie o UPO
            try
            {
                UpoRequest reqUpo = new UpoRequest();
                reqUpo.RequestId = RefId;
                UpoResponse respUpo = cli.SendUpoRequest(reqUpo);
                // A non-200 reply that parsed as JSON lands here with KodBledu set. Status and
                // StatusDescription then describe the UPO step, while Upo keeps its previous
                // value.
                if (respUpo.KodBledu != 0)
                {
                    Status = respUpo.KodBledu.ToString("D");
                    StatusDescription = respUpo.OpisBledu + "\n" + respUpo.DodatkoweInformacje;
                    return false;
                }
                // On success, Status and StatusDescription still hold the status step's Kod and
                // Opis.
                Upo = respUpo.Upo;
            }
            catch (WebAPIException ex)
            {
                // Same format as the status step: "status - description", then the body on a new
                // line.
                Status = "HTTPError";
                StatusDescription = string.Format("{0} - {1}\n{2}", ex.HTTPStatus, ex.HTTPStatusDescription, ex.HTTPContent ?? "");
                return false;
            }
            catch (Exception)
            { throw; }
            return true;
        }
        #endregion
    }
}
