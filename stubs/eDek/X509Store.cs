// Stand-in for System.Security.Cryptography.X509Certificates.X509Store as BrineNor.eDek uses it (open a
// store, read its certificates), off Windows: Mono 6.8's X509Store hands out its certificates without
// their private keys (its X509Certificate2 cannot take a key), though certmgr keeps the keys in Mono's
// key pair store. This one reads the same store through Mono.Security and loads each certificate that
// has a key together with it from a PKCS#12 made in memory, as a .pfx file is loaded. Compiled into
// BrineNor.eDek only off Windows.
using MX = Mono.Security.X509;

namespace System.Security.Cryptography.X509Certificates
{
    public sealed class X509Store
    {
        private readonly string name;
        private readonly StoreLocation location;
        private readonly X509Certificate2Collection certificates = new X509Certificate2Collection();

        public X509Store(StoreName storeName, StoreLocation storeLocation)
        {
            name = storeName.ToString();
            location = storeLocation;
        }

        /// <summary>The certificates read by Open; empty before it.</summary>
        public X509Certificate2Collection Certificates
        {
            get { return new X509Certificate2Collection(certificates); }
        }

        public void Open(OpenFlags flags)
        {
            MX.X509Stores stores = location == StoreLocation.CurrentUser ? MX.X509StoreManager.CurrentUser : MX.X509StoreManager.LocalMachine;
            MX.X509Store store = stores.Open(name, (flags & OpenFlags.OpenExistingOnly) == 0);
            if (store == null)
                throw new CryptographicException("Store " + name + " does not exist.");
            certificates.Clear();
            foreach (MX.X509Certificate x in store.Certificates)
                certificates.Add(withKey(x));
        }

        public void Close()
        {
        }

        private static X509Certificate2 withKey(MX.X509Certificate x)
        {
            var key = x.RSA as RSACryptoServiceProvider;
            if (key == null || key.PublicOnly)
                return new X509Certificate2(x.RawData);
            const string password = "mono";
            var pfx = new MX.PKCS12 { Password = password };
            pfx.AddCertificate(x);
            pfx.AddPkcs8ShroudedKeyBag(new MinimalRsa(key.ExportParameters(true)));
            return new X509Certificate2(pfx.GetBytes(), password, X509KeyStorageFlags.Exportable);
        }

        /// <summary>The key's parameters without leading zero bytes: Mono.Security writes them as they are,
        /// and Mono's PKCS#12 reader drops a key whose integers are not in their shortest form.</summary>
        private sealed class MinimalRsa : RSA
        {
            private readonly RSAParameters p;

            public MinimalRsa(RSAParameters k)
            {
                p = new RSAParameters { Modulus = trim(k.Modulus), Exponent = trim(k.Exponent), D = trim(k.D), P = trim(k.P),
                    Q = trim(k.Q), DP = trim(k.DP), DQ = trim(k.DQ), InverseQ = trim(k.InverseQ) };
            }

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                return p;
            }

            public override void ImportParameters(RSAParameters parameters)
            {
                throw new NotSupportedException();
            }

            private static byte[] trim(byte[] b)
            {
                int i = 0;
                while (i < b.Length - 1 && b[i] == 0) i++;
                byte[] r = new byte[b.Length - i];
                Array.Copy(b, i, r, 0, r.Length);
                return r;
            }
        }
    }
}
