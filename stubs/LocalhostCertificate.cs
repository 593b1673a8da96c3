// Stand-in servers' HTTPS: a self-signed certificate for localhost, kept in the current user's store and trusted
// through the current user's Root store, which .NET trusts without root rights.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs
{
    public static class LocalhostCertificate
    {
        private const string SUBJECT = "CN=localhost, O=Kiosk stand-ins";
        private static readonly object padlock = new object();

        public static X509Certificate2 GetTrusted()
        {
            lock (padlock)
            {
                using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    my.Open(OpenFlags.ReadWrite);
                    root.Open(OpenFlags.ReadWrite);
                    var certificate = my.Certificates.FirstOrDefault(c => c.Subject == SUBJECT && c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
                    if (certificate == null)
                    {
                        certificate = Create();
                        my.Add(certificate);
                    }
                    if (!root.Certificates.Contains(certificate))
                        root.Add(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)));
                    return certificate;
                }
            }
        }

        private static X509Certificate2 Create()
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest(SUBJECT, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            }
        }
    }
}
