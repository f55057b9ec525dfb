/*
 * Finds a signing certificate in the current user's or the local machine's personal store and can
 * check it against its CRL. Seek_Certificate runs one of four branches, chosen by whether pUser
 * and pIssuerName are empty. With no user it shows a selection dialog; with a user it searches
 * each subject's SERIALNUMBER part for that value. Each branch ends with the same checks, first
 * revocation through RevokeAnalize and then whether a private key is present, and reports the
 * outcome in pStatus. The chosen certificate stays in certSelected, and the branches that fill
 * them leave the searched collection and its subjects in collection and Data_Table.
 */
using System;
using System.Windows;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;

public class SeekerCert
{
    /// <summary>
    /// Set to the picked or matched certificate even when a later check rejects it, so only pStatus
    /// "OK" shows it is usable.
    /// </summary>
    public X509Certificate2 certSelected;
    /// <summary>
    /// In the user-search branches this becomes true as soon as a subject matches, before the
    /// revocation and private key checks run.
    /// </summary>
    public bool CertificateFound;
    /// <summary>
    /// Written only by the branch with a user and no issuer: the last matching index, or 0 when
    /// nothing matched.
    /// </summary>
    public int kFound;
    /// <summary>
    /// One column; row k holds the Subject of collection[k]. Filled only in the user-search
    /// branches.
    /// </summary>
    public string[,] Data_Table;
    public X509Certificate2Collection collection;

    /// <summary>
    /// pObjCert stays null unless pStatus ends as "OK"; pStoreCert "Local" selects the machine
    /// store and any other value the user store.
    /// </summary>
    public void Seek_Certificate(string pUser, string pIssuerName, string pStoreCert, bool seekRevoke, out X509Certificate2 pObjCert, out string pStatus)
    {
        pObjCert = null;
        pStatus = "";
        CertificateFound = false;
        X509Store Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

        if (pStoreCert == "Local")
        {
            Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        }
        
        // The four conditions cover every combination of empty and non-empty pUser and
        // pIssuerName, so exactly one branch opens the store.
        if (pUser == "" & pIssuerName != "")
        {
            Store.Open(OpenFlags.ReadOnly);
            // validOnly true keeps only certificates that pass chain validation, so expired or
            // untrusted ones never reach the dialog.
            X509Certificate2Collection Certificates = Store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true);
            // Modal single-selection dialog; cancelling returns an empty collection and ends in
            // the "No hay certificados" status.
            X509Certificate2Collection _collection = X509Certificate2UI.SelectFromCollection(Certificates, "Seleccionar el Certificado para Firmar", "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);

            if (_collection.Count > 0)
            {
                try
                {
                    X509Certificate2Enumerator certEnumerator = _collection.GetEnumerator();
                    // With SingleSelection and Count > 0, the first element is the user's only
                    // pick.
                    certEnumerator.MoveNext();
                    certSelected = certEnumerator.Current;

                    // Because | and & evaluate both operands, RevokeAnalize runs, and may download
                    // the CRL, even when seekRevoke is false; the branch is still taken then. With
                    // seekRevoke true, a CRL that cannot be read counts as revoked and gives
                    // "Certificado revocado".
                    if (seekRevoke == false | (seekRevoke == true & RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) == false))
                    {
                        // A certificate without an accessible private key cannot sign, so it is
                        // rejected even if it is valid.
                        if (certSelected.HasPrivateKey == true)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else
                    {
                        pStatus = "Certificado revocado";
                    }
                }
                catch (System.Exception)
                {
                    // Catches parsing or key access failures; pObjCert is still null at this
                    // point.
                    pStatus = "No pudo recuperarse el certificado";
                }
            }
            else
            {
                pStatus = "No hay certificados para esa AC";
            }
        }

        if (pUser != "" & pIssuerName != "")
        {
            Store.Open(OpenFlags.ReadOnly);
            // Same validOnly filter as the dialog branch; the result is kept in collection for the
            // caller.
            X509Certificate2Collection _collection = Store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true);
            collection = _collection;

            Data_Table = new string[collection.Count, 1];

            X509Certificate2Enumerator certEnumerator = collection.GetEnumerator();

            while (certEnumerator.MoveNext())
            {
                X509Certificate2 cert = certEnumerator.Current;
                // IndexOf puts each subject at its collection position, so row k of Data_Table
                // matches collection[k].
                Data_Table[collection.IndexOf(cert), 0] = cert.Subject;
            }

            int kMatch = 0;

            for (int k = 0; k < collection.Count; k++)
            {
                // Splits the subject on commas, e.g. "CN=A, SERIALNUMBER=X123, C=XX" gives three
                // parts; only a part naming SERIALNUMBER is tested.
                string[] Asunto = Data_Table[k, 0].Split(',');

                for (int j = 0; j < Asunto.Length; j++)
                {
                    // pUser is matched as a substring after trimming, so "123" also matches
                    // SERIALNUMBER=X1234.
                    if (Asunto[j].Contains("SERIALNUMBER") && Asunto[j].Contains(pUser.Trim()))
                    {
                        CertificateFound = true;
                        // There is no break, so when several subjects match, the last one in
                        // collection order wins.
                        kMatch = k;
                    }
                }
            }

            if (CertificateFound == true)
            {
                // Wraps the matched certificate's handle in a new X509Certificate2 before the same
                // revocation and key checks as the dialog branch.
                certSelected = new X509Certificate2(collection[kMatch].Handle);

                if (seekRevoke == false | (seekRevoke == true & RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) == false))
                {
                    if (certSelected.HasPrivateKey == true)
                    {
                        CertificateFound = true;
                        pObjCert = certSelected;
                        pStatus = "OK";
                    }
                    else
                    {
                        pStatus = "Certificado sin clave privada";
                    }
                }
                else
                {
                    pStatus = "Certificado revocado";
                }
            }
            else
            {
                pStatus = "No hay un certificado para ese usuario y esa AC";
            }
        }

        if (pUser == "" & pIssuerName == "")
        {
            Store.Open(OpenFlags.ReadOnly);
            // With no issuer, the candidates are all certificates valid at the current local time.
            X509Certificate2Collection Certificates = Store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            collection = Certificates;
            X509Certificate2Collection _collection = X509Certificate2UI.SelectFromCollection(collection, "Seleccionar el Certificado para Firmar", "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);

            if (_collection.Count > 0)
            {
                try
                {
                    X509Certificate2Enumerator certEnumerator = _collection.GetEnumerator();
                    certEnumerator.MoveNext();
                    certSelected = certEnumerator.Current;

                    if (seekRevoke == false | (seekRevoke == true & RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) == false))
                    {
                        if (certSelected.HasPrivateKey == true)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else
                    {
                        pStatus = "Certificado revocado";
                    }
                }
                catch (System.Exception)
                {
                    pStatus = "No pudo recuperarse el certificado";
                }
            }
            else
            {
                pStatus = "No hay certificados vigentes";
            }
        }

        if (pUser != "" & pIssuerName == "")
        {
            Store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection Certificates = Store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            collection = Certificates;

            Data_Table = new string[collection.Count, 1];

            X509Certificate2Enumerator certEnumerator = collection.GetEnumerator();

            while (certEnumerator.MoveNext())
            {
                X509Certificate2 cert = certEnumerator.Current;
                Data_Table[collection.IndexOf(cert), 0] = cert.Subject;
            }

            // Reset so that an index from a previous call does not survive when nothing matches.
            kFound = 0;

            for (int k = 0; k < collection.Count; k++)
            {
                string[] Asunto = Data_Table[k, 0].Split(',');

                for (int j = 0; j < Asunto.Length; j++)
                {
                    if (Asunto[j].Contains("SERIALNUMBER") && Asunto[j].Contains(pUser.Trim()))
                    {
                        CertificateFound = true;
                        kFound = k;
                    }
                }
            }

            if (CertificateFound == true)
            {
                certSelected = new X509Certificate2(collection[kFound].Handle);

                if (seekRevoke == false | (seekRevoke == true & RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) == false))
                {
                    if (certSelected.HasPrivateKey == true)
                    {
                        CertificateFound = true;
                        pObjCert = certSelected;
                        pStatus = "OK";
                    }
                    else
                    {
                        pStatus = "Certificado sin clave privada";
                    }
                }
                else
                {
                    pStatus = "Certificado revocado";
                }
            }
            else
            {
                pStatus = "No hay un certificado para ese usuario";
            }
        }
        // Reached only when no exception escapes; the two user-search branches have no try, so
        // their errors reach the caller.
        Store.Close();
    }
    /// <summary>
    /// Returns true when the certificate is listed in its CRL, and also when the CRL cannot be
    /// located, downloaded or parsed.
    /// </summary>
    private static bool RevokeAnalize(Org.BouncyCastle.X509.X509Certificate certi)
    {
        bool isRevoked = false;

        try
        {
            //Se obtiene la URI de la lista de certificados revocados a partir de la extensión CRLDistributionPoints
            byte[] value = certi.GetExtensionValue(X509Extensions.CrlDistributionPoints).GetEncoded();
            // The extension's DER bytes are read as text only to find an embedded URL; the ASN.1
            // framing around it is ignored.
            String obj = Encoding.UTF8.GetString(value);
            int inicio = obj.IndexOf("http");
            // The length runs from the start of "http" through the four characters of ".crl"; e.g.
            // "http" at index 10 and ".crl" at 30 gives 24 characters. Only the first occurrence
            // of each marker is used. If either marker is missing, Substring or the download
            // throws and the result is true.
            int largo = (obj.IndexOf(".crl") - inicio) + 4;
            obj = obj.Substring(inicio, largo);
            // Se descarga la CRL.
            WebClient client = new WebClient();
            // A synchronous download, so a slow server blocks the caller of Seek_Certificate.
            byte[] crl = client.DownloadData(obj);

            Org.BouncyCastle.X509.X509Crl lista = new X509CrlParser().ReadCrl(crl);

            // Looks the certificate up among the parsed CRL's revoked entries.
            isRevoked = lista.IsRevoked(certi);
        }
        catch (System.Exception)
        {
            // Sin CRL que consultar no se puede afirmar que no está revocado
            isRevoked = true;
        }

        return isRevoked;
    }
}
