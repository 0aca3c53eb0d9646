using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BribeRio.Installer.Services;

//Prüft die Authenticode-Signatur einer Datei und ihren Signierer.
//
//Zuerst prüft Windows über WinVerifyTrust die Kette gegen die Wurzelzertifikate, danach wird die Organisation des Signierers streng verglichen, im Zweifel Ablehnung. Die Abfrage des Widerrufs bleibt aus, ohne Netz hinge sie sonst; ein widerrufenes Zertifikat fiele nur mit der Abfrage auf.
public static class SignaturPruefung
{
    //Die verlangte Organisation des Signierers.
    public const string MicrosoftOrganisation = "Microsoft Corporation";

    private const string OrganisationOid = "2.5.4.10";

    private const uint WtdUiNone = 2u;
    private const uint WtdRevokeNone = 0u;
    private const uint WtdChoiceFile = 1u;
    private const uint WtdStateActionVerify = 1u;
    private const uint WtdStateActionClose = 2u;
    private const uint WtdRevocationCheckNone = 16u;
    private const uint WtdCacheOnlyUrlRetrieval = 4096u;

    //Vertrauensgruppe der Authenticode-Signaturprüfung.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid aktion,
        ref WintrustData daten);

    //Prüft Signatur und Signierer einer Datei, bei Ablehnung mit Grund.
    public static bool IstMicrosoftSigniert(string pfad, out string grund)
    {
        // A missing or blank path is rejected before any native call.
        if (string.IsNullOrWhiteSpace(pfad) || !File.Exists(pfad))
        {
            grund = "Datei fehlt";
            return false;
        }

        // The chain must pass before the signer is read. An untrusted file never reaches the name
        // comparison.
        var kette = Vertrauen(pfad);
        if (kette != 0)
        {
            grund = $"Signatur ungültig oder fehlt (0x{kette:X8})";
            return false;
        }

        string signierer;
        bool echt;
        try
        {
            // CreateFromSignedFile reads the certificate of the embedded signature. Any failure to
            // read it counts as a rejection.
            using var zertifikat = X509Certificate.CreateFromSignedFile(pfad);
            using var signiert = new X509Certificate2(zertifikat);
            signierer = signiert.Subject ?? "";
            echt = IstMicrosoftName(signiert.SubjectName);
        }
        catch (Exception ex)
        {
            grund = "Signierer nicht lesbar: " + ex.Message;
            return false;
        }

        if (!echt)
        {
            grund = "Signierer ist nicht Microsoft: " + signierer;
            return false;
        }

        grund = "";
        return true;
    }

    //Prüft einen Signierer, der als Text vorliegt.
    public static bool IstMicrosoftSubjekt(string subjekt)
    {
        if (string.IsNullOrWhiteSpace(subjekt)) return false;
        try
        {
            return IstMicrosoftName(new X500DistinguishedName(subjekt));
        }
        catch (Exception)
        {
            return false;
        }
    }

    //Der verlangte Wert muss an allen vorkommenden Stellen der Organisation stehen, eine Stelle genügt nicht.
    public static bool IstMicrosoftName(X500DistinguishedName name)
    {
        if (name == null) return false;
        var fuendig = 0;
        foreach (var teil in name.EnumerateRelativeDistinguishedNames(true))
        {
            // An RDN with several elements is rejected outright, so a name cannot hide a second
            // value beside the organisation.
            if (teil.HasMultipleElements) return false;
            if (teil.GetSingleElementType().Value != OrganisationOid) continue;
            fuendig++;
            // The comparison is ordinal, so case or spacing variants of the organisation are
            // rejected.
            if (!string.Equals(teil.GetSingleElementValue(), MicrosoftOrganisation, StringComparison.Ordinal))
                return false;
        }

        // A name with no organisation at all is rejected.
        return fuendig > 0;
    }


    //Fragt Windows, ob die Datei der Kette des Vertrauens genügt. 0 bedeutet Vertrauen.
    private static int Vertrauen(string pfad)
    {
        var datei = new WintrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(), pcwszFilePath = pfad };
        var dateizeiger = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(datei, dateizeiger, false);
            var daten = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = dateizeiger,
                dwStateAction = WtdStateActionVerify,
                dwProvFlags = WtdCacheOnlyUrlRetrieval | WtdRevocationCheckNone,
            };
            var ergebnis = WinVerifyTrust(nint.Zero, GenericVerifyV2, ref daten);
            // A verify call leaves state behind in hWVTStateData, which only the close call frees.
            // The result of the close call is ignored.
            daten.dwStateAction = WtdStateActionClose; //Zustand zum Abschluss stets freigeben
            WinVerifyTrust(nint.Zero, GenericVerifyV2, ref daten);
            return ergebnis;
        }
        catch (Exception)
        {
            // A managed failure around the native call maps to a nonzero code, so the caller sees
            // it as untrusted.
            return unchecked((int)0x80004005);
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string before the block itself
            // is freed.
            Marshal.DestroyStructure<WintrustFileInfo>(dateizeiger);
            Marshal.FreeHGlobal(dateizeiger);
        }
    }


    /// <summary>
    /// The field order must match the native WINTRUST_DATA layout, since the struct is passed by
    /// reference.
    /// </summary>
    private struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile, pgKnownSubject;
    }
}
