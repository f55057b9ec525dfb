using System.IO;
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
using Org.BouncyCastle.X509;
using Xunit;

public class SignerPDFTests
{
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

    private static X509Certificate2 MakeCertificate()
    {
        var keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
        var name = new X509Name("CN=Firmante de Prueba, SERIALNUMBER=12345678");
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ValueOf(1));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(System.DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(System.DateTime.UtcNow.AddYears(1));
        generator.SetPublicKey(pair.Public);
        Org.BouncyCastle.X509.X509Certificate cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));

        Pkcs12Store store = new Pkcs12StoreBuilder()
            .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .Build();
        store.SetKeyEntry("firmante", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
        var pfx = new MemoryStream();
        store.Save(pfx, "clave".ToCharArray(), new SecureRandom());
        return new X509Certificate2(pfx.ToArray(), "clave", X509KeyStorageFlags.Exportable);
    }

    private static readonly X509Certificate2 Certificate = MakeCertificate();

    [Fact]
    public void SignHashed_signs_a_pdf_that_verifies_and_reports_a_bad_target()
    {
        string source = MakePdf();
        string target = Path.Combine(dir, "firmado.pdf");

        Assert.Equal("OK", new SignerPDF().SignHashed(source, target, Certificate, "Razón", "Lugar", "A4BR", "Leyenda", "S/TSA", 0));

        var fields = new PdfReader(target).AcroFields;
        Assert.Single(fields.GetSignatureNames());
        PdfPkcs7 pkcs7 = fields.VerifySignature(fields.GetSignatureNames()[0]);
        Assert.True(pkcs7.Verify());
        Assert.Contains("Firmante de Prueba", pkcs7.SigningCertificate.SubjectDN.ToString());

        string missing = Path.Combine(dir, "no-existe", "firmado.pdf");
        string status = new SignerPDF().SignHashed(source, missing, Certificate, "Razón", "Lugar", "A4BR", "", "S/TSA", 0);
        Assert.NotEqual("OK", status);
        Assert.False(string.IsNullOrEmpty(status));
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public void Signing_again_keeps_earlier_signatures_valid_and_A4BL_takes_the_next_slot()
    {
        string current = MakePdf();
        string[] places = { "A4BL", "A4BL", "A4BL", "A4BR" };
        for (int k = 0; k < places.Length; k++)
        {
            string next = Path.Combine(dir, "firma" + k + ".pdf");
            Assert.Equal("OK", new SignerPDF().SignHashed(current, next, Certificate, "Razón", "Lugar", places[k], "", "S/TSA", 1));
            current = next;
        }

        var fields = new PdfReader(current).AcroFields;
        var names = fields.GetSignatureNames();
        Assert.Equal(4, names.Count);
        foreach (string name in names)
        {
            Assert.True(fields.VerifySignature(name).Verify(), name);
        }
        // A4BL: un lugar por firma anterior, de izquierda a derecha (llx 5, 110, 215)
        Assert.Equal(5f, fields.GetFieldPositions(names[0])[1]);
        Assert.Equal(110f, fields.GetFieldPositions(names[1])[1]);
        Assert.Equal(215f, fields.GetFieldPositions(names[2])[1]);
    }
}
