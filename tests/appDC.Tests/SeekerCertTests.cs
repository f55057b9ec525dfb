/*
 * Checks that Seek_Certificate reports through its out status when no usable certificate exists:
 * for an unknown signer with and without an issuer name, and for a signer whose only certificate
 * in the current user's personal store has expired.
 */
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class SeekerCertTests
{
    [Fact]
    public void Seek_Certificate_answers_when_the_signer_has_no_certificate()
    {
        var seeker = new SeekerCert();

        seeker.Seek_Certificate("99999999", "AC Inexistente", "", true, out X509Certificate2 cert, out string status);
        Assert.Null(cert);
        Assert.False(seeker.CertificateFound);
        Assert.Equal("No hay un certificado para ese usuario y esa AC", status);

        seeker.Seek_Certificate("99999999", "", "", true, out cert, out status);
        Assert.Null(cert);
        Assert.Equal("No hay un certificado para ese usuario", status);
    }

    [Fact]
    public void Seek_Certificate_by_signer_alone_passes_over_an_expired_certificate()
    {
        // A validDays of -30 puts NotAfter 30 days in the past while NotBefore stays 400 days
        // back, giving an expired but otherwise well-formed certificate.
        var expired = new X509Certificate2(SignerPDFTests.MakeBcCertificate("CN=Firmante Vencido, SERIALNUMBER=87654321", SignerPDFTests.MakeKeys(), false, -30).GetEncoded());
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(expired);
        try
        {
            new SeekerCert().Seek_Certificate("87654321", "", "", true, out X509Certificate2 cert, out string status);
            Assert.Null(cert);
            Assert.Equal("No hay un certificado para ese usuario", status);
        }
        finally
        {
            // Removed in finally so a failed assertion still leaves the user's store as it was.
            store.Remove(expired);
            store.Close();
        }
    }
}
