/*
 * Drives the certificate object registered as BrineNor.eDek.Cert.2 through Script.Run, which runs
 * script lines and returns what their ? commands print, each value followed by a newline. A script
 * error comes back as an exception, and the tests read its message. The tests find certificates by
 * thumbprint, read their names, verify them for today or a given date, and reload one from its
 * exported form. For the selection methods, a timer answers the dialog. The tests depend on three
 * certificates in the store: EDek.Thumb's certificate for Jan Testowy, an expired one, and a
 * self-signed one that is not trusted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BrineNor.Tests
{
    public class EDekCertTests
    {
        [Fact]
        public void FindReadLoadAndVerify()
        {
            // The lower-cased thumbprint is still found, so lookup does not depend on case. The
            // VerifyCertificate calls print nothing and pass only if they raise no error. The
            // summary of d, loaded from what c exports, must show EDek.Thumb again, so the
            // certificate survives the round trip.
            string outp = Script.Run(
                "c = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")",
                "c.FindCertificate(\"" + EDek.Thumb.ToLowerInvariant() + "\")",
                "? c.GetCertificateSubject(), c.GetCertificateSubjectCName(), c.GetCertificateIssuer(), c.GetCertificateIssuerCName()",
                "c.VerifyCertificate()",
                "c.VerifyCertificate({^2030-06-30})",
                "d = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")",
                "d.LoadCertificate(c.GetCertificate())",
                "? d.GetCertificateSummary()");
            Assert.StartsWith("CN=Jan Testowy, O=BrineNor Test, C=PL\nJan Testowy\nCN=Jan Testowy, O=BrineNor Test, C=PL\nJan Testowy\n" +
                "Skrót: " + EDek.Thumb + "\nPodmiot: CN=Jan Testowy, O=BrineNor Test, C=PL\n", outp);
            Assert.Contains("Numer seryjny: 249BA5F73A2F97297AC950258AE6F9E9CCAFA889\n", outp);
        }

        [Fact]
        public void UnknownThumbprintIsNotFound()
        {
            // Dropping the first character and appending "0" keeps the length at 40 characters but
            // gives a thumbprint that no stored certificate has.
            var ex = Record.Exception(() => Script.Run("c = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")", "c.FindCertificate(\"" + EDek.Thumb.Substring(1) + "0\")"));
            Assert.Equal("Nie znaleziono certyfikatu.", ex.Message);
        }

        [Fact]
        public void VerifyChecksValidityAndTrustedRoot()
        {
            string expired = "c.FindCertificate(\"81D708F0C6C9F08923177BC4B8F0A779B89D1AF8\")";
            // The expired certificate verifies for 2019-06-30 but gives NotTimeValid for today and
            // for 2020-06-30, so the verification date decides the result.
            Assert.Equal("ok\n", Script.Run("c = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")", expired, "c.VerifyCertificate({^2019-06-30})", "? \"ok\""));
            foreach (string verify in new[] { "c.VerifyCertificate()", "c.VerifyCertificate({^2020-06-30})" })
                Assert.Contains("NotTimeValid", Record.Exception(() => Script.Run("c = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")", expired, verify)).Message);
            // Anna Zwykla's self-signed certificate is not in the trusted root store (test.sh trusts the other two).
            foreach (string verify in new[] { "c.VerifyCertificate()", "c.VerifyCertificate({^2030-06-30})" })
                Assert.Contains("UntrustedRoot", Record.Exception(() => Script.Run("c = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")",
                    "c.FindCertificate(\"4C73D5B43071A18991F9FE02848CEAAD39901BA8\")", verify)).Message);
        }

        [Fact]
        public void SelectionOffersStoreAndQualifiedCertificates()
        {
            List<string> offered = null;
            // ShowDialog blocks the script, so a Windows Forms timer on the same message loop
            // checks every 300 ms for an open form. It then stops, records the sorted first-column
            // texts of the form's one list, and closes the form with the given answer.
            Func<string, DialogResult, string> select = (member, answer) =>
            {
                var timer = new Timer { Interval = 300 };
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    if (form == null) return;
                    timer.Stop();
                    var list = form.Controls.OfType<ListView>().Single();
                    offered = list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t).ToList();
                    form.DialogResult = answer;
                };
                timer.Start();
                try { return Script.Run("c = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")", "? c." + member + "()"); }
                finally { timer.Dispose(); }
            };
            // The qualified selection offers only Jan Testowy, and OK prints that certificate's
            // thumbprint.
            Assert.Equal(EDek.Thumb + "\n", select("SelectQualifiedCertificate", DialogResult.OK));
            Assert.Equal(new[] { "Jan Testowy" }, offered);
            // Cancel yields no certificate, so only a newline is printed, while the plain
            // selection offers all three store certificates, including the expired and untrusted
            // ones.
            Assert.Equal("\n", select("SelectCertificate", DialogResult.Cancel));
            Assert.Equal(new[] { "Anna Zwykla", "Jan Testowy", "Piotr Przeterminowany" }, offered);
        }
    }
}
