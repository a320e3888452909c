using System;
using System.Security.Cryptography.X509Certificates; //X509-Certificate
using System.Security.Cryptography;
using BrineNor.eDek;

namespace BrineNor.eDek.Signing
{
    //extension methods for the X509Certificate class - adds sha256 hash functionality
    public static class X509CertificateExtensions
    {
        //computes the rawcert data in sha256
        public static byte[] GetCertHash2(this X509Certificate certificate)
        {
            //get the raw data from teh certificate object
            byte[] data = certificate.GetRawCertData();
            //create a new crypto service provider
            SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
            //computes the hash
            return sha.ComputeHash(data);
        }

        //returns the string representation of hex data
        public static string GetCertHash2String(this X509Certificate certificate)
        {
            //make a string from the byte[] hash
            return String.Concat(Array.ConvertAll(GetCertHash2(certificate), x => x.ToString("X2")));
        }
    }
}
