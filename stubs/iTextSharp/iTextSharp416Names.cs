// Adapter for iTextSharp 4.1.6, which no registry here serves. The program's files call 4.1.6's
// names; this maps only those that the served port iTextSharp.LGPLv2.Core spells otherwise onto
// the port, which does all the work. It needs C# 14 (extension members).
using System.Collections;
using System.Collections.Generic;
using System.util;

namespace iTextSharp.text.pdf
{
    /// <summary>
    /// Only the static GetSubjectFields is kept; in iTextSharp 4.1.6, PdfPKCS7 is an instantiable
    /// class with constructors and verification members, none of which exist here.
    /// </summary>
    public static class PdfPKCS7
    {
        public static PdfPkcs7.X509Name GetSubjectFields(Org.BouncyCastle.X509.X509Certificate cert)
        {
            return PdfPkcs7.GetSubjectFields(cert);
        }
    }

    public static class ICC_Profile
    {
        public static IccProfile GetInstance(string file)
        {
            return IccProfile.GetInstance(file);
        }
    }

    public class PdfICCBased : PdfIccBased
    {
        public PdfICCBased(IccProfile profile) : base(profile)
        {
        }
    }

    public static class iTextSharp416Names
    {
        extension(PdfName)
        {
            public static PdfName ADOBE_PPKMS => PdfName.AdobePpkms;
            public static PdfName ADBE_PKCS7_SHA1 => PdfName.AdbePkcs7Sha1;
            public static PdfName CONTENTS => PdfName.Contents;
            public static PdfName OUTPUTINTENT => PdfName.Outputintent;
            public static PdfName OUTPUTINTENTS => PdfName.Outputintents;
            public static PdfName OUTPUTCONDITIONIDENTIFIER => PdfName.Outputconditionidentifier;
            public static PdfName INFO => PdfName.Info;
            public static PdfName GTS_PDFA1 => PdfName.GtsPdfa1;
            public static PdfName ALTERNATE => PdfName.Alternate;
            public static PdfName DESTOUTPUTPROFILE => PdfName.Destoutputprofile;
        }

        extension(PdfWriter writer)
        {
            public int PDFXConformance
            {
                get => writer.PdfxConformance;
                set => writer.PdfxConformance = value;
            }
        }

        extension(PdfSignatureAppearance appearance)
        {
            public void PreClose(Hashtable exclusionSizes)
            {
                var sizes = new NullValueDictionary<PdfName, int>();
                foreach (DictionaryEntry entry in exclusionSizes)
                {
                    sizes[(PdfName)entry.Key] = (int)entry.Value;
                }
                appearance.PreClose(sizes);
            }
        }

        extension(INullValueDictionary<string, string> info)
        {
            public bool Contains(string key) => info.ContainsKey(key);
        }
    }
}
