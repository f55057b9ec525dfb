// Stand-in for the Disig.TimeStampClient package, which no registry here serves.
// It holds only the members that SignerPDF calls: an RFC 3161 time-stamp request for a file's
// SHA-256 hash, posted to the TSA's URL, the response checked against the request and its
// token handed back. Any failure throws. The work is done by BouncyCastle's TSP classes.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;

namespace Disig.TimeStampClient
{
    public class TimeStampToken
    {
        private readonly Org.BouncyCastle.Tsp.TimeStampToken token;

        public TimeStampToken(Org.BouncyCastle.Tsp.TimeStampToken token)
        {
            this.token = token;
        }

        public byte[] ToByteArray()
        {
            return token.GetEncoded();
        }
    }

    public static class TimeStampClient
    {
        public static TimeStampToken RequestTimeStampToken(string tsaUri, string pathToFile)
        {
            byte[] hash;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(pathToFile))
            {
                hash = sha.ComputeHash(file);
            }

            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var nonce = BigInteger.ValueOf(DateTime.UtcNow.Ticks);
            TimeStampRequest request = generator.Generate(TspAlgorithms.Sha256, hash, nonce);
            byte[] requestBytes = request.GetEncoded();

            var http = (HttpWebRequest)WebRequest.Create(tsaUri);
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            http.ContentLength = requestBytes.Length;
            using (Stream body = http.GetRequestStream())
            {
                body.Write(requestBytes, 0, requestBytes.Length);
            }

            byte[] responseBytes;
            using (var httpResponse = (HttpWebResponse)http.GetResponse())
            using (Stream stream = httpResponse.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                responseBytes = buffer.ToArray();
            }

            var response = new TimeStampResponse(responseBytes);
            response.Validate(request);
            if (response.TimeStampToken == null)
            {
                throw new TspException("La TSA no devolvió un sello de tiempo: " + response.GetStatusString());
            }
            return new TimeStampToken(response.TimeStampToken);
        }
    }
}
