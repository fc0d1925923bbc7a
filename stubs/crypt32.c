/* Stand-in for crypt32.dll, Windows' certificate library, for running the helper under Mono on
   Linux: the build compiles it into libcrypt32.so beside AlsaVik.Helper.exe. It holds only the
   function that Certs.cs calls. Mono's certificate store keeps no CAPI key-provider property, so
   the property is reported absent for every certificate. */

int CertGetCertificateContextProperty(const void *pCertContext, int dwPropId, void *pvData, int *pcbData)
{
    return 0;
}
