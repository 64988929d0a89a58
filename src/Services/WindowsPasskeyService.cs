/*
 * Runs WebAuthn passkey registration and sign-in through the Windows native WebAuthn library and
 * returns browser-style credential JSON with base64url fields. Each public method checks the
 * relying-party id, reads the main window handle on the calling thread, then makes the blocking
 * native call on a pool thread. Inputs are copied into unmanaged memory owned by a NativeMemory
 * that is disposed after the call, and the native result is freed in finally with its matching
 * free function.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace SolleDex.Services;
public static class WindowsPasskeyService
{
    /// <summary>
    /// Origin goes into every client data JSON, and RpId is both the only id accepted from options
    /// and the one sent to Windows.
    /// </summary>
    private const string Origin = "https://lms.school.example", RpId = "lms.school.example";
    public static async Task<JObject> CreateAsync(JObject options)
    {
        // The handle is read before Task.Run because WPF objects such as MainWindow may only be
        // touched on their owning thread; Windows uses it as the parent of its passkey dialog.
        ValidateRp((string?)options["rp"]?["id"]); var owner = new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
        return await Task.Run(() =>
        {
            EnsureAvailable(); using var memory = new NativeMemory(); var clientData = ClientData("webauthn.create", (string?)options["challenge"]!);
            var client = Client(memory, clientData);
            var rp = new Rp { Version = 1, Id = memory.String(RpId), Name = memory.String((string?)options["rp"]?["name"] ?? "Sekolah Digital") };
            // A missing user id decodes to an empty array, which Bytes turns into a null pointer
            // with Size 0.
            var userId = Decode((string?)options["user"]?["id"] ?? ""); var user = new User { Version = 1, Size = (uint)userId.Length, Id = memory.Bytes(userId), Name = memory.String((string?)options["user"]?["name"] ?? ""), DisplayName = memory.String((string?)options["user"]?["displayName"] ?? "") };
            // An entry without alg falls back to -7, the COSE identifier for ES256; missing or
            // non-array pubKeyCredParams yields zero entries and fails the check below.
            var raw = ((options["pubKeyCredParams"] as JArray) ?? new JArray()).Select(p => new Algorithm { Version = 1, Type = memory.String("public-key"), Alg = (int?)p["alg"] ?? -7 }).ToArray();
            if (raw.Length == 0 || raw.Length > 32) throw new InvalidOperationException("Parameter passkey belum valid.");
            var parameters = new ArrayBlock { Count = (uint)raw.Length, Items = memory.Structures(raw) };
            var exclude = Credentials(memory, options["excludeCredentials"]);
            // Timeout is in milliseconds, 120000 being two minutes; a resident key is requested
            // only for "required", so "preferred" or no value sends 0.
            var makeOptions = new MakeOptions { Version = 1, Timeout = 120000, Credentials = exclude, Verification = 1, Attestation = 1, Resident = (string?)options["authenticatorSelection"]?["residentKey"] == "required" ? 1 : 0 };
            IntPtr result = IntPtr.Zero;
            // Check throws on failure before result is read, and the id and object are copied into
            // managed arrays before finally frees the native struct.
            try { Check(WebAuthNAuthenticatorMakeCredential(owner, ref rp, ref user, ref parameters, ref client, ref makeOptions, out result)); var a=Marshal.PtrToStructure<Attestation>(result); var id=Read(a.Id,a.IdSize); return new JObject { ["id"]=Encode(id), ["rawId"]=Encode(id), ["type"]="public-key", ["clientExtensionResults"]=new JObject(), ["response"]=new JObject { ["clientDataJSON"]=Encode(clientData), ["attestationObject"]=Encode(Read(a.Object,a.ObjectSize)) } }; }
            finally { if (result != IntPtr.Zero) WebAuthNFreeCredentialAttestation(result); }
        });
    }
    public static async Task<JObject> AssertAsync(JObject options)
    {
        ValidateRp((string?)options["rpId"]); var owner=new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
        return await Task.Run(() =>
        {
            EnsureAvailable(); using var memory=new NativeMemory(); var clientData=ClientData("webauthn.get",(string?)options["challenge"]!); var client=Client(memory,clientData);
            var credentials=Credentials(memory,options["allowCredentials"]); var getOptions=new GetOptions { Version = 1, Timeout = 120000, Credentials = credentials, Verification = 1 };
            IntPtr result=IntPtr.Zero;
            // userHandle becomes JSON null when no user id came back, otherwise the base64url of
            // its bytes.
            try { Check(WebAuthNAuthenticatorGetAssertion(owner,RpId,ref client,ref getOptions,out result)); var a=Marshal.PtrToStructure<Assertion>(result); var id=Encode(Read(a.Credential.Id,a.Credential.Size)); return new JObject { ["id"]=id, ["rawId"]=id, ["type"]="public-key", ["clientExtensionResults"]=new JObject(), ["response"]=new JObject { ["clientDataJSON"]=Encode(clientData), ["authenticatorData"]=Encode(Read(a.AuthenticatorData,a.AuthenticatorSize)), ["signature"]=Encode(Read(a.Signature,a.SignatureSize)), ["userHandle"]=a.UserSize==0?JValue.CreateNull():new JValue(Encode(Read(a.UserId,a.UserSize))) } }; }
            finally { if (result != IntPtr.Zero) WebAuthNFreeAssertion(result); }
        });
    }
    /// <summary>
    /// The challenge is decoded only to reject bad base64url early; the JSON keeps the original
    /// string, and these exact bytes are both hashed by Windows and returned, so they must reach
    /// the server unchanged.
    /// </summary>
    internal static byte[] ClientData(string type, string challenge) { if (string.IsNullOrWhiteSpace(challenge) || challenge.Length > 24000) throw new InvalidOperationException("Tantangan passkey tidak valid."); Decode(challenge); return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { type, challenge, origin = Origin, crossOrigin = false })); }
    private static void ValidateRp(string? rp) { if (rp != RpId) throw new InvalidOperationException("Domain passkey tidak sesuai dengan sekolah."); }
    /// <summary>
    /// A missing webauthn.dll surfaces as DllNotFoundException on this first call and is turned
    /// into InvalidOperationException like the other checks here.
    /// </summary>
    private static void EnsureAvailable() { try { if (WebAuthNGetApiVersionNumber() < 1) throw new InvalidOperationException("Windows belum mendukung passkey. Perbarui Windows dan siapkan Windows Hello atau kunci keamanan."); } catch (DllNotFoundException) { throw new InvalidOperationException("Passkey memerlukan Windows 10 versi 1903 atau yang lebih baru."); } }
    /// <summary>
    /// Cancellation, timeout and device errors all arrive as negative HRESULTs and share one
    /// message; zero and positive codes count as success.
    /// </summary>
    private static void Check(int result) { if (result >= 0) return; throw new InvalidOperationException("Passkey belum diselesaikan atau dibatalkan. Periksa Windows Hello, PIN perangkat, atau kunci keamanan, kemudian coba kembali."); }
    private static ClientDataBlock Client(NativeMemory memory, byte[] data) => new() { Version = 1, Size = (uint)data.Length, Data = memory.Bytes(data), Algorithm = memory.String("SHA-256") };
    private static ArrayBlock Credentials(NativeMemory memory, JToken? values)
    {
        // An entry without id decodes to an empty array, giving Size 0 and a null Id pointer; no
        // list at all gives Count 0 and null Items.
        var raw=((values as JArray)??new JArray()).Select(v => { var id=Decode((string?)v["id"]??""); return new Credential { Version=1, Size=(uint)id.Length, Id=memory.Bytes(id), Type=memory.String("public-key") }; }).ToArray();
        return new ArrayBlock { Count=(uint)raw.Length, Items=memory.Structures(raw) };
    }
    /// <summary>
    /// Converts to unpadded base64url: bytes FB FF give "+/8=", which becomes "-_8".
    /// </summary>
    internal static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// A 3-character input gets (4-3)%4 = 1 '=' appended, a 4-character one none; invalid text
    /// throws FormatException.
    /// </summary>
    internal static byte[] Decode(string value) { var text=value.Replace('-','+').Replace('_','/'); return Convert.FromBase64String(text.PadRight(text.Length+((4-text.Length%4)%4),'=')); }
    /// <summary>
    /// Sizes above 1 MiB, or a non-zero size with a null pointer, throw; size 0 returns an empty
    /// array without touching the pointer.
    /// </summary>
    private static byte[] Read(IntPtr ptr, uint size) { if (size > 1_048_576 || (size > 0 && ptr == IntPtr.Zero)) throw new InvalidOperationException("Respons perangkat tidak valid."); var data=new byte[size]; if(size>0) Marshal.Copy(ptr,data,0,(int)size); return data; }
    /// <summary>
    /// Pointers it hands out are invalid once disposed, so the instance must outlive the native
    /// call, as the using declarations inside each Task.Run ensure.
    /// </summary>
    private sealed class NativeMemory : IDisposable
    {
        private readonly List<IntPtr> _blocks = [];
        public IntPtr Bytes(byte[] data) { if (data.Length == 0) return IntPtr.Zero; var ptr=Marshal.AllocHGlobal(data.Length); _blocks.Add(ptr); Marshal.Copy(data,0,ptr,data.Length); return ptr; }
        public IntPtr String(string value) { var ptr=Marshal.StringToHGlobalUni(value); _blocks.Add(ptr); return ptr; }
        /// <summary>
        /// Items are laid back to back at Marshal.SizeOf stride; fDeleteOld is false since the
        /// fresh block holds nothing to release.
        /// </summary>
        public IntPtr Structures<T>(T[] items) where T : struct { if (items.Length == 0) return IntPtr.Zero; var size=Marshal.SizeOf<T>(); var ptr=Marshal.AllocHGlobal(size*items.Length); _blocks.Add(ptr); for(int i=0;i<items.Length;i++) Marshal.StructureToPtr(items[i],ptr+size*i,false); return ptr; }
        public void Dispose() { foreach (var ptr in _blocks) Marshal.FreeHGlobal(ptr); }
    }
    [DllImport("webauthn.dll", EntryPoint="WebAuthNGetApiVersionNumber", ExactSpelling=true)] private static extern uint WebAuthNGetApiVersionNumber();
    [DllImport("webauthn.dll", EntryPoint="WebAuthNAuthenticatorMakeCredential", ExactSpelling=true)] private static extern int WebAuthNAuthenticatorMakeCredential(IntPtr hwnd, ref Rp rp, ref User user, ref ArrayBlock parameters, ref ClientDataBlock client, ref MakeOptions options, out IntPtr result);
    /// <summary>
    /// CharSet.Unicode marshals rpId as UTF-16; elsewhere strings travel only as IntPtr fields
    /// already allocated as Unicode.
    /// </summary>
    [DllImport("webauthn.dll", EntryPoint="WebAuthNAuthenticatorGetAssertion", ExactSpelling=true, CharSet=CharSet.Unicode)] private static extern int WebAuthNAuthenticatorGetAssertion(IntPtr hwnd, string rpId, ref ClientDataBlock client, ref GetOptions options, out IntPtr result);
    [DllImport("webauthn.dll", EntryPoint="WebAuthNFreeCredentialAttestation", ExactSpelling=true)] private static extern void WebAuthNFreeCredentialAttestation(IntPtr value);
    [DllImport("webauthn.dll", EntryPoint="WebAuthNFreeAssertion", ExactSpelling=true)] private static extern void WebAuthNFreeAssertion(IntPtr value);
    /// <summary>
    /// These structs use default sequential layout, so field order and types must match the native
    /// structs; unset fields such as Icon, Extensions and Flags stay zero.
    /// </summary>
    private struct Rp { public uint Version; public IntPtr Id, Name, Icon; }
    private struct User { public uint Version, Size; public IntPtr Id, Name, Icon, DisplayName; }
    private struct Algorithm { public uint Version; public IntPtr Type; public int Alg; }
    private struct ArrayBlock { public uint Count; public IntPtr Items; }
    private struct ClientDataBlock { public uint Version, Size; public IntPtr Data, Algorithm; }
    private struct Credential { public uint Version, Size; public IntPtr Id, Type; }
    private struct MakeOptions { public uint Version, Timeout; public ArrayBlock Credentials, Extensions; public uint Attachment; public int Resident; public uint Verification, Attestation, Flags; }
    private struct GetOptions { public uint Version, Timeout; public ArrayBlock Credentials, Extensions; public uint Attachment, Verification, Flags; }
    /// <summary>
    /// Only ObjectSize, Object, IdSize and Id are read; the earlier fields exist so those four land
    /// at the right offsets.
    /// </summary>
    private struct Attestation { public uint Version; public IntPtr Format; public uint AuthenticatorSize; public IntPtr AuthenticatorData; public uint Size; public IntPtr Data; public uint DecodeType; public IntPtr Decode; public uint ObjectSize; public IntPtr Object; public uint IdSize; public IntPtr Id; }
    private struct Assertion { public uint Version, AuthenticatorSize; public IntPtr AuthenticatorData; public uint SignatureSize; public IntPtr Signature; public Credential Credential; public uint UserSize; public IntPtr UserId; }
}
