/*
 * Signs generated one-page PDFs with SignerPDF.SignHashed using a self-signed test certificate,
 * then reads them back with PdfReader to check that each signature verifies, that a token from a
 * local RFC 3161 service is embedded, and where repeated A4BL signatures are placed. MakeKeys and
 * MakeBcCertificate build RSA keys and self-signed certificates, and SeekerCertTests uses them
 * too.
 */
using System.IO;
using System.Net;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Xunit;

public class SignerPDFTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes into its own randomly named
    /// folder under the temp path.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "appDC-" + Path.GetRandomFileName())).FullName;

    private string MakePdf()
    {
        string path = Path.Combine(dir, "lote.pdf");
        var document = new Document(PageSize.A4);
        PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
        document.Open();
        document.Add(new Paragraph("Documento digitalizado"));
        document.Close();
        return path;
    }

    /// <summary>
    /// Issuer and subject are the same name, so the certificate is self-signed with the pair's
    /// private key. NotBefore is always 400 days back and NotAfter validDays from now, so a
    /// negative validDays gives an already expired certificate. With timeStamping, the
    /// time-stamping extended key usage is added as critical, which BouncyCastle's token generator
    /// requires of a TSA certificate.
    /// </summary>
    internal static Org.BouncyCastle.X509.X509Certificate MakeBcCertificate(string subject, AsymmetricCipherKeyPair pair, bool timeStamping, int validDays = 365)
    {
        var name = new X509Name(subject);
        var generator = new X509V3CertificateGenerator();
        if (timeStamping)
        {
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        }
        generator.SetSerialNumber(BigInteger.ValueOf(1));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(System.DateTime.UtcNow.AddDays(-400));
        generator.SetNotAfter(System.DateTime.UtcNow.AddDays(validDays));
        generator.SetPublicKey(pair.Public);
        return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
    }

    internal static AsymmetricCipherKeyPair MakeKeys()
    {
        var keys = new RsaKeyPairGenerator();
        // Each call generates a fresh 2048-bit RSA pair, which is slow, so callers make as few as
        // they can.
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        return keys.GenerateKeyPair();
    }

    private static X509Certificate2 MakeCertificate()
    {
        AsymmetricCipherKeyPair pair = MakeKeys();
        Org.BouncyCastle.X509.X509Certificate cert = MakeBcCertificate("CN=Firmante de Prueba, SERIALNUMBER=12345678", pair, false);

        // Key and certificate go into a password-protected PKCS#12 that is loaded back, giving an
        // X509Certificate2 with its private key attached; Exportable lets that key be exported
        // again.
        Pkcs12Store store = new Pkcs12StoreBuilder()
            .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .Build();
        store.SetKeyEntry("firmante", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
        var pfx = new MemoryStream();
        store.Save(pfx, "clave".ToCharArray(), new SecureRandom());
        return new X509Certificate2(pfx.ToArray(), "clave", X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Static, so the key pair and certificate are built once and shared by every test in the
    /// class.
    /// </summary>
    private static readonly X509Certificate2 Certificate = MakeCertificate();

    // Una TSA (RFC 3161) en 127.0.0.1 que sella cada pedido con su propio certificado
    private static string StartTsa()
    {
        AsymmetricCipherKeyPair pair = MakeKeys();
        var tokens = new TimeStampTokenGenerator(pair.Private, MakeBcCertificate("CN=TSA de Prueba", pair, true), TspAlgorithms.Sha256, "1.2.3.4");
        var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        string url = "http://127.0.0.1:" + SqlServerStandIn.FreePort() + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The loop serves one request at a time on a background thread, so it does not keep the
        // test process alive.
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                // Every response carries serial number 1 and the current UTC time, signed with the
                // TSA's own key.
                byte[] answer = responses.Generate(new TimeStampRequest(body.ToArray()), BigInteger.One, System.DateTime.UtcNow).GetEncoded();
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return url;
    }

    [Fact]
    public void SignHashed_signs_a_pdf_that_verifies_and_reports_a_bad_target()
    {
        string source = MakePdf();
        string target = Path.Combine(dir, "firmado.pdf");

        // A4BR placement with a legend and S/TSA where the time-stamp test passes a TSA URL;
        // success is reported by the string OK.
        Assert.Equal("OK", new SignerPDF().SignHashed(source, target, Certificate, "Razón", "Lugar", "A4BR", "Leyenda", "S/TSA", 0));

        // Reading the output back checks there is exactly one signature, that its PKCS#7 verifies
        // against the document, and that it names the test signer.
        var fields = new PdfReader(target).AcroFields;
        Assert.Single(fields.GetSignatureNames());
        PdfPkcs7 pkcs7 = fields.VerifySignature(fields.GetSignatureNames()[0]);
        Assert.True(pkcs7.Verify());
        Assert.Contains("Firmante de Prueba", pkcs7.SigningCertificate.SubjectDN.ToString());

        // The target's folder does not exist, so writing must fail; SignHashed is expected to
        // return a non-empty message other than OK rather than throw, and to leave no file.
        string missing = Path.Combine(dir, "no-existe", "firmado.pdf");
        string status = new SignerPDF().SignHashed(source, missing, Certificate, "Razón", "Lugar", "A4BR", "", "S/TSA", 0);
        Assert.NotEqual("OK", status);
        Assert.False(string.IsNullOrEmpty(status));
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public void SignHashed_with_a_TSA_puts_its_time_stamp_token_in_the_signature()
    {
        string target = Path.Combine(dir, "sellado.pdf");
        Assert.Equal("OK", new SignerPDF().SignHashed(MakePdf(), target, Certificate, "Razón", "Lugar", "A4BR", "", StartTsa(), 0));

        var fields = new PdfReader(target).AcroFields;
        PdfPkcs7 pkcs7 = fields.VerifySignature(fields.GetSignatureNames()[0]);
        Assert.True(pkcs7.Verify());
        Assert.NotNull(pkcs7.TimeStampToken);
        // The token's issuer is the TSA's own name because its certificate is self-signed.
        Assert.Equal("CN=TSA de Prueba", pkcs7.TimeStampToken.SignerID.Issuer.ToString());
    }

    [Fact]
    public void Signing_again_keeps_earlier_signatures_valid_and_A4BL_takes_the_next_slot()
    {
        string current = MakePdf();
        // Three A4BL signatures and then an A4BR, each one signing the previous output, with 1 as
        // the last argument where the other tests pass 0.
        string[] places = { "A4BL", "A4BL", "A4BL", "A4BR" };
        for (int k = 0; k < places.Length; k++)
        {
            string next = Path.Combine(dir, "firma" + k + ".pdf");
            Assert.Equal("OK", new SignerPDF().SignHashed(current, next, Certificate, "Razón", "Lugar", places[k], "", "S/TSA", 1));
            current = next;
        }

        var fields = new PdfReader(current).AcroFields;
        var names = fields.GetSignatureNames();
        // Four fields that all still verify show that each new signature was added without
        // invalidating the earlier ones.
        Assert.Equal(4, names.Count);
        foreach (string name in names)
        {
            Assert.True(fields.VerifySignature(name).Verify(), name);
        }
        // A4BL: un lugar por firma anterior, de izquierda a derecha (llx 5, 110, 215)
        Assert.Equal(5f, fields.GetFieldPositions(names[0])[1]);
        // Index 1 of a field's positions is its lower-left x, after the page number at index 0;
        // slots step by 105 points, so the third sits at 5 + 2 × 105 = 215.
        Assert.Equal(110f, fields.GetFieldPositions(names[1])[1]);
        Assert.Equal(215f, fields.GetFieldPositions(names[2])[1]);
    }
}
