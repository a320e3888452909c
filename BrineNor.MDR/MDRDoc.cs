/*
 * COM-visible entry point that uploads a document with its signatures and then queries the status
 * of the resulting request. Callers load data, call Connect to create the WebAPIClient, then call
 * SendMdr; SendMdr needs Connect first because cli stays null until then. The outcome is reported
 * through RefId, Status and StatusDescription, which SendMdr clears at the start of each call.
 * Status holds either a numeric code or the text "HTTPError".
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
    [ProgId("BrineNor.MDR.Doc.1")]
    [Guid("2D1D2E0D-3354-42CB-8F2E-3CF39766B8E9")]
    public class MDRDoc : IMDRDoc
    {
        private string mdrDocument = null;
        /// <summary>
        /// Stays null until the first LoadSignature, so a document loaded without signatures is
        /// uploaded with no signature parts.
        /// </summary>
        private System.Collections.Generic.List<string> mdrSignatures = null;
        /// <summary>
        /// Replaced by each Connect call, which also selects the host and certificate handling.
        /// </summary>
        private WebAPIClient cli;

        #region IMDRDoc members

        public string Email { get; set; }
        public string NazwaPliku { get; set; }

        public void LoadDocument(string doc)
        {
            mdrDocument = doc;
        }

        public void LoadSignature(string sig)
        {
            if (mdrSignatures == null)
            {
                mdrSignatures = new System.Collections.Generic.List<string>();
            }
            mdrSignatures.Add(sig);
        }

        public void Connect(string gate)
        {
            cli = new WebAPIClient();
            // Only "P" selects the production host with certificate checks. Any other value,
            // including null, selects the test host with IgnoreSslCertificateErrors set.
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

        public string RefId { get; private set; }
        public string Status { get; private set; }
        public string StatusDescription { get; private set; }

        /// <summary>
        /// Runs two steps in order: the upload, then a status query for the RefId that the upload
        /// returned. It returns false at the first step whose reply has a nonzero KodBledu or that
        /// throws WebAPIException; other exceptions propagate to the COM caller. It returns true
        /// once both steps pass, leaving the status step's Kod and Opis in Status and
        /// StatusDescription; for example, a Kod of 100 still returns true with Status "100".
        /// </summary>
        public bool SendMdr()
        {
            RefId = "";
            Status = "";
            StatusDescription = "";
            // Upload
            try
            {
                UploadRequest reqUpload = new UploadRequest();
                reqUpload.Email = Email;
                reqUpload.NazwaPliku = NazwaPliku;
                reqUpload.LoadDocument(mdrDocument);
                // Signatures are added in load order, which fixes their generated names mdrsig01,
                // mdrsig02 and so on in the request body.
                mdrSignatures?.ForEach(reqUpload.LoadSignature);
                UploadResponse respUpload = cli.SendUploadRequest(reqUpload);
                // Error replies with HTTP status 400 or 500 arrive here as an UploadResponse with
                // KodBledu set, not as an exception.
                if (respUpload.KodBledu != 0)
                {
                    RefId = respUpload.RequestId ?? "";
                    Status = respUpload.KodBledu.ToString("D");
                    // The two error texts are joined with a newline; a null part contributes an
                    // empty string to the concatenation.
                    StatusDescription = respUpload.OpisBledu + "\n" + respUpload.DodatkoweInformacje;
                    return false;
                }
                // RefId must be set here because the status step below sends it as the request id.
                RefId = respUpload.RequestId;
                Status = respUpload.Kod.ToString("D");
                StatusDescription = respUpload.Opis;
            }
            catch (WebAPIException ex)
            {
                RefId = "";
                Status = "HTTPError";
                // Produces "status - description" followed by the body on the next line; for
                // example, a 404 reply gives "404 - Not Found" and then its content.
                StatusDescription = string.Format("{0} - {1}\n{2}", ex.HTTPStatus, ex.HTTPStatusDescription, ex.HTTPContent ?? "");
                return false;
            }
            catch (Exception)
            { throw; }
            // Status
            try
            {
                StatusRequest reqStatus = new StatusRequest();
                reqStatus.RequestId = RefId;
                StatusResponse respStatus = cli.SendStatusRequest(reqStatus);
                if (respStatus.KodBledu != 0)
                {
                    RefId = respStatus.RequestId ?? "";
                    Status = respStatus.KodBledu.ToString("D");
                    StatusDescription = respStatus.OpisBledu + "\n" + respStatus.DodatkoweInformacje;
                    return false;
                }
                // The status reply's RequestId replaces the one returned by the upload.
                RefId = respStatus.RequestId;
                Status = respStatus.Kod.ToString("D");
                StatusDescription = respStatus.Opis;
            }
            catch (WebAPIException ex)
            {
                // Unlike the upload branch, this branch leaves RefId at the value that the upload
                // returned.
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
