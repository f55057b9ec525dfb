/*
 * Signs a PDF with a certificate from the Windows store by hashing the document bytes itself and
 * embedding a PKCS#7 blob built with SignedCms. SignHashed opens Source, places an optional
 * visible signature box, reserves room for the signature, hashes every byte outside that room with
 * SHA-1 and passes the digest to SignMsg. SignMsg wraps the digest in an attached CMS signature
 * and adds a time-stamp token as an unsigned attribute when a TSA is given. The result is padded
 * into the reserved space of Target. Most failures come back as the exception message in wStatus;
 * those from reading the certificate or opening Source are thrown.
 */
using System;
using System.Windows;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using Disig.TimeStampClient;

using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;

public class SignerPDF
{
    /// <summary>
    /// "OK" after success, otherwise the message of the exception that stopped signing; it is also
    /// SignHashed's return value.
    /// </summary>
    public string wStatus;

    public string SignHashed(string Source, string Target, X509Certificate2 Certificate, string Reason, string Location, string Place, 
        string Leyenda, string TSA, int PageSign)
    {
        wStatus = "OK";

        X509CertificateParser objCerP = new X509CertificateParser();

        // The chain holds only the signer certificate; its CN feeds both the visible text and the
        // crypto dictionary name.
        Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { objCerP.ReadCertificate(Certificate.RawData) };

        PdfReader pdfReader = new PdfReader(Source);
        PdfStamper pdfStamper = null;

        /*Archivo temporal*/
        try
        {
            // Target is created or overwritten. Append mode (last argument true) writes the
            // signature as an incremental update so earlier signatures stay intact; '\0' keeps the
            // source PDF version and the null temp file keeps the work in memory.
            pdfStamper = PdfStamper.CreateSignature(pdfReader, new FileStream(Target, FileMode.Create), '\0', null, true);
        }
        catch (System.Exception ex)
        {
            wStatus = ex.Message;
            return wStatus;
        }

        /*Firma Hasheada con Appearance*/
        
        PdfSignatureAppearance ap = pdfStamper.SignatureAppearance;

        // PageSign 0 means the last page.
        if (PageSign == 0)
        {
            PageSign = pdfReader.NumberOfPages;
        }

        /*Posición Firma Hasheada*/
        if (Place == "" | Place == "A4BR")
        {
            // Rectangles are in PDF points from the page's bottom-left corner (llx, lly, urx,
            // ury); an empty Place uses this bottom-right box.
            ap.SetVisibleSignature(new iTextSharp.text.Rectangle(340f, 5f, 600f, 150), PageSign, null);
        }

        if (Place == "A4TL")
        {
            ap.SetVisibleSignature(new iTextSharp.text.Rectangle(50f, 750f, 300, 780), PageSign, null);
        }

        if (Place == "A4TR")
        {
            ap.SetVisibleSignature(new iTextSharp.text.Rectangle(350f, 750, 600, 780), PageSign, null);
        }

        if (Place == "A4BL")
        {
            int Cant_Firmas;
            // A copy of the reader is used only to count the signatures already present, which
            // picks the slot.
            PdfReader temp = new PdfReader(pdfReader);
            AcroFields fields = temp.AcroFields;

            // Each existing signature moves the new box to the right: 0 existing gives x 5 to 105,
            // 1 gives 110 to 210, and so on up to 5. With six or more, or with a Place that
            // matches no case, no visible box is set.
            Cant_Firmas = fields.GetSignatureNames().Count;

            if (Cant_Firmas == 0)
            {
                ap.SetVisibleSignature(new iTextSharp.text.Rectangle(5, 5, 105, 125), PageSign, null);
            }

            if (Cant_Firmas == 1)
            {
                ap.SetVisibleSignature(new iTextSharp.text.Rectangle(110, 5, 210, 125), PageSign, null);
            }

            if (Cant_Firmas == 2)
            {
                ap.SetVisibleSignature(new iTextSharp.text.Rectangle(215, 5, 325, 125), PageSign, null);
            }

            if (Cant_Firmas == 3)
            {
                ap.SetVisibleSignature(new iTextSharp.text.Rectangle(330, 5, 430, 125), PageSign, null);
            }

            if (Cant_Firmas == 4)
            {
                ap.SetVisibleSignature(new iTextSharp.text.Rectangle(435, 5, 535, 125), PageSign, null);
            }

            if (Cant_Firmas == 5)
            {
                ap.SetVisibleSignature(new iTextSharp.text.Rectangle(540, 5, 640, 125), PageSign, null);
            }
        }

        try
        {
            ap.Layer2Font = new Font(Font.HELVETICA, 9, Font.NORMAL);

            string wFirmante = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
            // Shows the legend, the CN in upper case, local time as dd/MM/yyyy HH:mm, and the
            // Reason and Location arguments in upper case.
            string wText = Leyenda + "\nFirmado por: " + wFirmante.ToUpper()
                + "\nEn fecha y Hora: " + DateTime.Now.Day.ToString().PadLeft(2, '0') + "/"
                + DateTime.Now.Month.ToString().PadLeft(2, '0') + "/" + DateTime.Now.Year.ToString() + " "
                + DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" + DateTime.Now.Minute.ToString().PadLeft(2, '0')
                + "\nRazón: " + Reason.ToUpper() + "\nLugar: " + Location.ToUpper();

            ap.Layer2Text = wText;

            // Only the chain is passed, no private key, so iText does not sign here; the signature
            // bytes come from SignMsg.
            ap.SetCrypto(null, chain, null, null);
            ap.Acro6Layers = true;
            ap.Render = PdfSignatureAppearance.SignatureRender.Description;

            // Filter Adobe.PPKMS with subfilter adbe.pkcs7.sha1: the PKCS#7 content is the SHA-1
            // digest of the signed byte ranges, which is what SignMsg builds.
            PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);

            dic.Date = new PdfDate(ap.SignDate);
            dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
            if (ap.Reason != null)
                dic.Reason = ap.Reason;
            if (ap.Location != null)
                dic.Location = ap.Location;
            ap.CryptoDictionary = dic;

            int token_hex_size = 4000;
            Hashtable exc = new Hashtable();

            // Each byte takes two hex digits, plus two for the angle brackets, so 4000 bytes
            // reserve 8002 characters.
            exc[PdfName.CONTENTS] = token_hex_size * 2 + 2;
            // After PreClose the layout is fixed, and RangeStream yields every byte except the
            // Contents placeholder.
            ap.PreClose(exc);

            HashAlgorithm sha = new SHA1CryptoServiceProvider();

            Stream s = ap.RangeStream;
            int read = 0;
            byte[] buff = new byte[8192];
            while ((read = s.Read(buff, 0, buff.Length)) > 0)
            {
                // Feeds the digest in 8 KB chunks; TransformFinalBlock with zero bytes then
                // completes sha.Hash.
                sha.TransformBlock(buff, 0, read, buff, 0);
            }
            sha.TransformFinalBlock(buff, 0, 0);

            // Detached is false, so the digest itself is embedded as the CMS content.
            byte[] pk = SignMsg(sha.Hash, Certificate, false, Source, TSA);

            byte[] outc = new byte[token_hex_size];

            PdfDictionary dic2 = new PdfDictionary();

            // Zero-pads the encoded signature to exactly 4000 bytes to fill the placeholder; a
            // longer signature throws here and ends in wStatus.
            Array.Copy(pk, 0, outc, 0, pk.Length);

            dic2.Put(PdfName.CONTENTS, new PdfString(outc).SetHexWriting(true));
            // Writes the real Contents into the reserved space and completes Target.
            ap.Close(dic2);
        }
        catch (System.Exception ex)
        {
            wStatus = ex.Message;
        }

        return wStatus;
    }

    /// <summary>
    /// A TSA of "S/TSA" skips time-stamping, and a failed time-stamp request also leaves the
    /// signature without a token instead of failing it.
    /// </summary>
    private static byte[] SignMsg(byte[] Message, X509Certificate2 SignerCertificate, bool Detached, String Source, string TSA)
    {
        CmsSigner signer;
        Pkcs9AttributeObject pkcsTsa = null;

        if (TSA != "S/TSA")
        {
            try
            {
                // post http request, read http response
                var result = TimeStampClient.RequestTimeStampToken(TSA, Source);

                byte[] timeStampToken = result.ToByteArray();

                // Attached under the id-aa-signatureTimeStampToken identifier.
                pkcsTsa = new Pkcs9AttributeObject(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id, timeStampToken);
            }
            catch (System.Exception)
            {
                TSA = "S/TSA";
            }
        }

        ContentInfo contentInfo = new ContentInfo(Message);
        SignedCms signedCms = new SignedCms(contentInfo, Detached);

        signer = new CmsSigner(SignerCertificate);

        // Only the signer certificate is embedded, not intermediates or the root.
        signer.IncludeOption = X509IncludeOption.EndCertOnly;
        if (pkcsTsa != null)
        {
            signer.UnsignedAttributes.Add(pkcsTsa);
        }

        // silent false lets Windows prompt the user, for example for a token PIN, when the private
        // key is used.
        signedCms.ComputeSignature(signer, false);

        return signedCms.Encode();
    }
}
