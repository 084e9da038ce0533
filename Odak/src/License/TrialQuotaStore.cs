/*
 * Keeps a per-day trial usage count in three copies: a file in the app data folder, a current-user
 * registry value and a generic Windows credential. Each copy holds "date|count|MAC", an
 * HMAC-SHA256 signature keyed from LicenseHardwareId. CurrentCount validates all three copies and
 * takes the largest, rebuilding the file and registry from the credential when only the credential
 * is left. Record writes one signed string to all three copies. Read and write failures are
 * swallowed, so a missing or unreadable copy counts as having no value.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Odak.License;

public static class TrialQuotaStore
{
  /// <summary>
  /// Returned for malformed or mismatched values; because CurrentCount takes the maximum, one such
  /// copy makes the count int.MaxValue.
  /// </summary>
  private const int Exhausted = int.MaxValue;
  private const string RegPath = "Software\\Odak";
  private const string RegValue = "tq";

  private static string FilePath => Path.Combine(App.AppDataFolderPath, RegValue + ".dat");

  private static readonly object _sync = new();

  private static byte[]? _key;
  /// <summary>
  /// The fast path skips the lock once the key is set; inside the lock, ??= makes concurrent first
  /// callers share one key.
  /// </summary>
  private static byte[] Key()
  {
    if (_key != null) return _key;
    lock (_sync)
    {
      _key ??= LicenseHardwareId.GetQuotaKey();
      return _key;
    }
  }

  /// <summary>
  /// Local date, so a stored value from any other day reads as a count of 0.
  /// </summary>
  private static string Today()
    => DateTime.Now.ToString("yyyy-MM-dd");

  /// <summary>
  /// Returns the HMAC as an uppercase hex string, which ReadRaw compares against the stored third
  /// field.
  /// </summary>
  private static string Sign(string payload)
  {
    using var h = new HMACSHA256(Key());
    return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(payload)));
  }

  // "<date>|<count>|<mac>" -> current count for today, or null when there
  // is no usable value. A bad MAC means somebody hand-edited the stored
  // numbers: treat the trial as used up instead of silently preferring the
  // largest copy.
  private static int? ReadRaw(string? raw)
  {
    if (string.IsNullOrWhiteSpace(raw)) return null;
    var parts = raw.Split('|');
    // Anything other than exactly three fields, such as "x|3", is treated as used up.
    if (parts.Length != 3) return Exhausted;

    // The MAC is recomputed over the first two fields and compared byte-for-byte in constant time.
    var expected = Encoding.UTF8.GetBytes(Sign(parts[0] + "|" + parts[1]));
    var actual = Encoding.UTF8.GetBytes(parts[2]);
    if (expected.Length != actual.Length ||
        !CryptographicOperations.FixedTimeEquals(expected, actual))
      return Exhausted;

    if (!int.TryParse(parts[1], out var count)) return Exhausted;
    // With a valid MAC, a different date gives 0, a negative count gives Exhausted, and today's
    // date with count 3 gives 3.
    return parts[0] != Today() ? 0 : (count < 0 ? Exhausted : count);
  }

  private static string? ReadFile()
  {
    try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
    catch { return null; }
  }

  private static string? ReadReg()
  {
    try
    {
      using var key = Registry.CurrentUser.OpenSubKey(RegPath);
      return key?.GetValue(RegValue) as string;
    }
    catch { return null; }
  }

  public static int CurrentCount()
  {
    var file = ReadRaw(ReadFile());
    var reg = ReadRaw(ReadReg());
    var cred = ReadRaw(ReadCredential());

    if (!file.HasValue && !reg.HasValue && cred.HasValue)
    {
      // Only the credential holds a count — restore to file and registry
      // so further Record() calls write the same value there.
      var payload = Today() + "|" + cred.Value;
      RestoreToFileAndReg(payload + "|" + Sign(payload));
      return cred.Value;
    }

    if (!file.HasValue && !reg.HasValue && !cred.HasValue)
      return 0;

    // The highest copy wins: file 2, registry null and credential 5 give 5.
    return Math.Max(Math.Max(file ?? 0, reg ?? 0), cred ?? 0);
  }

  public static void Record(int count)
  {
    // The count is stored as given, without a range check.
    var payload = Today() + "|" + count;
    var signed = payload + "|" + Sign(payload);
    RestoreToFileAndReg(signed);
    WriteCredential(signed);
  }

  private static void RestoreToFileAndReg(string raw)
  {
    try
    {
      // The folder is created first so that writing the file does not fail when the app data
      // folder is missing.
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
      File.WriteAllText(FilePath, raw);
    }
    catch { }
    try
    {
      using var key = Registry.CurrentUser.CreateSubKey(RegPath);
      key?.SetValue(RegValue, raw, RegistryValueKind.String);
    }
    catch { }
  }

  /// <summary>
  /// Credential target name, used unchanged by both CredRead and CredWrite.
  /// </summary>
  private const string SecretTarget = "OdllPtwup_2R9H1M2V4A1K3R9T2A6H3W8G5G4Z3E5V";
  private const uint CredTypeGeneric = 1;
  private const uint CredPersistLocalMachine = 2;

  /// <summary>
  /// Managed mirror of the Win32 CREDENTIAL structure; the field order and types must match for
  /// marshalling.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct CREDENTIAL
  {
    public uint Flags;
    public uint Type;
    public IntPtr TargetName;
    public IntPtr Comment;
    public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
    public uint CredentialBlobSize;
    public IntPtr CredentialBlob;
    public uint Persist;
    public uint AttributeCount;
    public IntPtr Attributes;
    public IntPtr TargetAlias;
    public IntPtr UserName;
  }

  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool CredWrite(ref CREDENTIAL userCredential, uint flags);

  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern void CredFree(IntPtr cred);

  private static string? ReadCredential()
  {
    var ptr = IntPtr.Zero;
    try
    {
      // CredRead allocates the returned structure, and the finally block frees it with CredFree on
      // every path.
      if (!CredRead(SecretTarget, CredTypeGeneric, 0, out ptr))
        return null;
      var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
      if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero)
        return null;
      // The blob is copied out before CredFree runs, then decoded as UTF-8.
      var bytes = new byte[cred.CredentialBlobSize];
      Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
      return Encoding.UTF8.GetString(bytes);
    }
    catch { return null; }
    finally
    {
      if (ptr != IntPtr.Zero) CredFree(ptr);
    }
  }

  private static void WriteCredential(string secret)
  {
    var namePtr = IntPtr.Zero;
    var blobPtr = IntPtr.Zero;
    try
    {
      var bytes = Encoding.UTF8.GetBytes(secret);
      namePtr = Marshal.StringToCoTaskMemUni(SecretTarget);
      blobPtr = Marshal.AllocHGlobal(bytes.Length);
      Marshal.Copy(bytes, 0, blobPtr, bytes.Length);
      var cred = new CREDENTIAL
      {
        Type = CredTypeGeneric,
        TargetName = namePtr,
        CredentialBlobSize = (uint)bytes.Length,
        CredentialBlob = blobPtr,
        Persist = CredPersistLocalMachine,
      };
      // The result of CredWrite is not checked, so a failed write leaves only the file and
      // registry copies updated.
      CredWrite(ref cred, 0);
    }
    catch { }
    finally
    {
      if (namePtr != IntPtr.Zero) Marshal.FreeCoTaskMem(namePtr);
      if (blobPtr != IntPtr.Zero) Marshal.FreeHGlobal(blobPtr);
    }
  }
}
