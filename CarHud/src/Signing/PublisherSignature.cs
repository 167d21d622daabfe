/*
 * Decides whether a signed file, called an installer in its messages, may run, by applying three
 * checks in order and throwing on the first that fails. TrustStatus asks WinVerifyTrust to
 * validate the Authenticode signature, with revocation checking and optionally a second pass
 * without it. ChainEndsAtSigningRoot then rebuilds the signer's chain with X509Chain and requires
 * it to end at the root certificate embedded here. Finally the signer subject must contain the
 * expected organization component exactly. IsTrusted turns Verify into a boolean plus a message.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using static System.Runtime.InteropServices.Marshal;
using Guid = System.Guid;

namespace CarHud.Signing;

[SupportedOSPlatform("windows")]
public static class PublisherSignature
{
    /// <summary>
    /// Matched as a whole comma-separated component, "O=" prefix included, so a subject holding
    /// this text inside a longer value does not match.
    /// </summary>
    public const string TrustedOrganization = "O=Elrevex Labs LLC";
    /// <summary>
    /// Compared case-insensitively with the last chain element's Thumbprint, so it must stay in
    /// step with the certificate in SigningRootBase64.
    /// </summary>
    const string SigningRootThumbprint =
        "F40042E2E5F7E8EF8189FED15519AECE42C3BFA2";
    /// <summary>
    /// Decoded on each ChainEndsAtSigningRoot call and added to the chain's extra store, so the
    /// chain can reach it without it being installed on the machine.
    /// </summary>
    const string SigningRootBase64 =
        "MIIFzDCCA7SgAwIBAgIQVJjS0dRbGZVIE3nIEcCHmTANBgkqhkiG9w0BAQwFADB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwHhcNMjAwNDE2MTgzNjE2WhcNNDUwNDE2MTg0NDQwWjB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCzkSoHgwZn/Z6d4MfAt6TmQgR/D6bbX/vVWtdFoPt3C/CA86ZtWk15U9ighoRXRSDHolT7x6K/isduNfOiFcQvTuNKhZZJDf++mdgU9rwnB+5Cmyv1C5IG5P1pE2WokXLymITrgz0O5NdxEkghyw3t9kdJt5v5yccXtoRP/7ismtdzZ0mF44a9N0DQJYbU3rXCbWJq1al4vC1vSfnlbBQU/RTH02UWN97LbrxeKY39YpsVLNYF5rmJMjOjYsfX1lJnCMQu9FYrnguHzOyntKaq6wXNGVelOgsEJxyRZ54tYi0vHr7awCDLBBnKM/uJvpjicqByNb554ZyDb+RtF2+Q8z0AhnU4jtDgSZq729P4MMrVV4hoTXLTv21/cdj9vQ2ukmRIt1tveSa1zZuVIYTR7w8yPXtXjPNFB0x84F4YDjV2i22eyzZ0qwX44HNdMlaUZ5clCsY1PZSX58FEi4D9wfj0dBnlMPYG+yFXPgYci2sVhidJe4KTylnodUfoPzj0x1N5oLa04lxR771fOMET5ngMlVouxUBZKMwPJMDsugl3I5k4prYc2se6ILbXN9h/N68I4ztx225zG32ZcrDkhjNZdLUWAHtQbcaGE9r9xDmCPSQAmmDaupTABVEsNKxQmROHu7MFgLJNMAJcuCaDXbRjc++uI5VPYCi+N9VbpQIDAQABo1QwUjAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUyH7SaoUqG8oZmAQHJ89QEE9oqKIwEAYJKwYBBAGCNxUBBAMCAQAwDQYJKoZIhvcNAQEMBQADggIBAK9q3eYZ5y2UQxlOy+lQlWSlA5ECi+I2gDsVolLCFhm2alpddEMw9Jv/YHQJsSEekBZtxSSPXGaIY/RPzH3yEkxAEIsBn9qpyK7ylRvPnQXrST50oGhb5VYsZRyCflPaVtlGF3mSRcQQNghSKRfLL6byftRpJIoej7BzDcwcSquyqu2nkWMBZCKoMrh+MiizZ3MtkbTcMQEL90cKpvHXSu1WYMQsCKN7QLC8dCdSh9a+iN03ioluZ4gd9cldoP62qzqA1xqXPBc2IkEerE3Vg+Y8OL1PMOlUqdO2BMMydmG7sBjFKxizwIDVt5WwXlFNIvzsWKro2JS0pS7tkt7nGHwhV91VY/e/bc0f0qZ3KHDH4ls6WwjSW07IAJaz4YM2r4YKZVx09ursemp0oPBL7u+Uo6xQ8oft1zowg8n7fVe+5eP4QcrlZK6zo+xY7IWazO+56vNWGLlcc5qvxXcXg1nbNxoYclSlQdK2I3WjQ5rld3yWebdBjb/s3ICgn9F3dVhfNRPgJRpnC33OJfoHCuRhIdjUHOUHxjaZ9JbQxhX+Ts3Xroud2xb9BMaSvdSI5qmjqrv3ZDg7X8wM0DW+dBkDpsWqTKJhNoI+HfMrvJdd20t4Oy31O+9gI+j17AsjNpWvmGa/U9N7uGlKKpZmacSUxvRfbqyYeIiABlyisu2i";

    /// <summary>Throws unless <paramref name="path"/> carries a valid Authenticode
    /// signature that chains to the bundled signing root and names the
    /// trusted organization. <paramref name="allowOfflineRevocation"/>
    /// retries without revocation checking when revocation could not be
    /// checked or the revocation server was offline.</summary>
    public static void Verify(string path, bool allowOfflineRevocation = false)
    {
        var status = TrustStatus(path, true);
        // Retries only when the caller opted in and the failure is one of the three
        // revocation-availability codes; other failures, such as a bad signature, are never
        // retried.
        if (allowOfflineRevocation
            && (status is CryptENoRevocationCheck or CryptERevocationOffline
                || status == CertERevocationFailure))
        {
            status = TrustStatus(path, false);
        }
        // X8 prints a negative status in two's complement, e.g. -2146885614 appears as 80092012.
        if (status != 0)
            throw new InvalidOperationException(
                $"The installer is not validly signed (WinVerifyTrust 0x{status:X8}); refusing to run it.");

        if (!ChainEndsAtSigningRoot(path, out var chainDetail))
            throw new InvalidOperationException(
                "The installer's signature doesn't chain to the Elrevex Labs signing root ("
                + chainDetail + "); refusing to run it.");

        // A null subject means the signer certificate could not be extracted, which is treated as
        // a failure, not skipped.
        var subject = GetSignerSubject(path)
            ?? throw new InvalidOperationException("Could not read the installer's signer.");
        if (!HasExactComponent(subject, TrustedOrganization))
            throw new InvalidOperationException(
                "The installer is signed by an unexpected publisher (" + subject + "); refusing to run it.");
    }

    /// <summary>Convenience for callers that want a pass/fail (plus a
    /// human-readable detail on failure) without an exception. Passes the
    /// offline-revocation override.</summary>
    public static bool IsTrusted(string path, out string detail)
    {
        try
        {
            // With the override on, a file whose revocation status cannot be determined can still
            // pass if the later checks succeed.
            Verify(path, allowOfflineRevocation: true);
            detail = GetSignerSubject(path) ?? "";
            return true;
        }
        catch (Exception e)
        {
            detail = e.Message;
            return false;
        }
    }

    /// <summary>Signer certificate Subject DN, or null if it can't be read.</summary>
    public static string? GetSignerSubject(string path)
    {
        try
        {
            // Any exception, for example from an unsigned or missing file, becomes null.
            return new X509Certificate(X509Certificate.CreateFromSignedFile(path)).Subject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits on commas outside double quotes and compares each trimmed piece ignoring case. For
    /// CN=App, O="A, B" the pieces are CN=App and O="A, B", because the quoted comma does not
    /// split.
    /// </summary>
    internal static bool HasExactComponent(string? subject, string component)
    {
        if (string.IsNullOrEmpty(subject)) return false;
        var quoted = false;
        var start = 0;
        // Runs one step past the end so the last piece, which has no trailing comma, is compared
        // too.
        for (var i = 0; i <= subject.Length; i++)
        {
            // Each quote toggles the quoted state; the quote character stays in the piece.
            if (i < subject.Length && subject[i] == '"') quoted = !quoted;
            else if (i >= subject.Length || (subject[i] == ',' && !quoted))
            {
                var candidate = subject[start..i].Trim();
                if (string.Equals(candidate, component, StringComparison.OrdinalIgnoreCase))
                    return true;
                start = i + 1;
            }
        }
        return false;
    }

    /// <summary>Builds the chain with the bundled signing root *added* to the
    /// extra store and checks that the chain ends at that root.</summary>
    static bool ChainEndsAtSigningRoot(string path, out string detail)
    {
        try
        {
            using var ourRoot = new X509Certificate2(Convert.FromBase64String(SigningRootBase64));
            using var signer = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Revocation is not checked here, and an unknown root or an expired certificate does
            // not stop building; the decision rests on where the chain ends and on the status
            // flags checked below.
            chain.ChainPolicy.VerificationFlags =
                X509VerificationFlags.AllowUnknownCertificateAuthority
                | X509VerificationFlags.IgnoreNotTimeValid;
            // Certificates carried in the file's signature are offered as intermediates; if import
            // throws, building proceeds with only the bundled root added.
            try
            {
                var embeddedCertificates = new X509Certificate2Collection();
                embeddedCertificates.Import(path);
                chain.ChainPolicy.ExtraStore.AddRange(embeddedCertificates);
            }
            catch (Exception) { /* embedded certificates could not be imported */ }
            chain.ChainPolicy.ExtraStore.Add(ourRoot);
            // The boolean result is ignored; success is judged from the elements and their status
            // flags.
            chain.Build(signer);

            var elements = chain.ChainElements;
            // For an empty chain the placeholder "nothing" fails the thumbprint comparison and
            // shows up in the detail.
            var rootThumb = elements.Count > 0
                ? elements[elements.Count - 1].Certificate.Thumbprint
                : "nothing";
            // At least two elements are required, so a one-element chain, where the signer is
            // itself the root, fails.
            var ok = elements.Count > 1
                && string.Equals(rootThumb, SigningRootThumbprint, StringComparison.OrdinalIgnoreCase);
            // Any flag beyond time, untrusted-root and revocation-availability problems fails the
            // chain even when it ends at the right root.
            foreach (var el in elements)
                foreach (var stat in el.ChainElementStatus)
                    if ((stat.Status & ~(X509ChainStatusFlags.NotTimeValid
                        | X509ChainStatusFlags.NotTimeNested
                        | X509ChainStatusFlags.UntrustedRoot
                        | X509ChainStatusFlags.RevocationStatusUnknown
                        | X509ChainStatusFlags.OfflineRevocation)) != 0)
                        ok = false;
            detail = "chain ends at " + rootThumb;
            return ok;
        }
        catch (Exception ex)
        {
            // Decoding, extraction and build exceptions become a false result with the exception
            // message as detail.
            detail = ex.Message;
            return false;
        }
    }

    // -- WinVerifyTrust / WINTRUST_DATA (subset we need) --

    static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Codes meaning revocation could not be determined; Verify retries without revocation only for
    /// these.
    /// </summary>
    const int CryptENoRevocationCheck = unchecked((int)0x80092012);
    const int CryptERevocationOffline = unchecked((int)0x80092013);
    const int CertERevocationFailure = unchecked((int)0x800B010E);
    const uint WtdUiNone = 2;
    const uint WtdRevokeNone = 0;
    const uint WtdRevokeWholeChain = 1;
    const uint WtdRevocationCheckChainExcludeRoot = 0x80;
    const uint WtdChoiceFile = 1;
    const uint WtdStateActionVerify = 1;
    const uint WtdStateActionClose = 2;

    [DllImport("wintrust.dll", SetLastError = false,
        CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(
        IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Field order and types must match the native layout, since this struct is copied to unmanaged
    /// memory and its size goes in cbStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Returns the raw WinVerifyTrust result for path; 0 means the signature verified.
    /// </summary>
    static int TrustStatus(string path, bool checkRevocation)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path
        };
        // Lives in unmanaged memory because WINTRUST_DATA holds only a pointer to it.
        var fileInfoPtr = AllocHGlobal(SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = checkRevocation ? WtdRevokeWholeChain : WtdRevokeNone,
                dwProvFlags = checkRevocation ? WtdRevocationCheckChainExcludeRoot : 0,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = WtdStateActionVerify,
            };
            var action = WintrustActionGenericVerifyV2;
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The close call releases the state the verify call left in hWVTStateData; only the
            // verify result is returned.
            data.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return result;
        }
        finally
        {
            // Frees the marshaled path string that StructureToPtr allocated before the block
            // itself is freed.
            DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            FreeHGlobal(fileInfoPtr);
        }
    }
}
