using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelleTro.Services;

/// <summary>The client certificate that SipService gives its TLS channel.</summary>
public static class SelfSignedCertificate
{
    public static X509Certificate2 Create()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=WelleTro", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Through PFX, so that SslStream on Windows gets a key it can use.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
