/*
 * Gathers three machine identifiers and writes them to standard output as one JSON object. Dongle
 * locates the hardware key through the native SecureDongle entry point, then opens and closes it
 * to confirm it works; it returns the key ID or an error code. FirstUuid and LastBiosSerial query
 * WMI. Main escapes every value with Json before writing it. Main always returns 0, so callers
 * must check the dongleErr field.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

// Reads the hardware key ID and the machine's UUID and BIOS serial,
// and prints them as a JSON object.
static class MellaRo
{
    /// <summary>
    /// Function codes go in the first argument. PW1 to PW4 are copied into p1 to p4 before the
    /// calls.
    /// </summary>
    const ushort SD_FIND = 1;
    const ushort SD_OPEN = 3;
    const ushort SD_CLOSE = 4;
    const ushort PW1 = 0x1C76;
    const ushort PW2 = 0x8078;
    const ushort PW3 = 0x8058;
    const ushort PW4 = 0x5D6A;

    [DllImport("SecureDongle.dll", EntryPoint = "SecureDongle")]
    static extern ushort SecureDongle(ushort function, ref ushort handle,
        ref uint lp1, ref uint lp2, ref ushort p1, ref ushort p2,
        ref ushort p3, ref ushort p4, ref byte buffer);

    static int Main()
    {
        string ddErr;
        // Dongle never throws. On failure it returns "" and puts the reason in ddErr.
        string dongle = Dongle(out ddErr);

        string uuid = "";
        string biosSerial = "";
        // A failing WMI query leaves its field empty, so the JSON is still written.
        try { uuid = FirstUuid(); } catch (Exception) { }
        try { biosSerial = LastBiosSerial(); } catch (Exception) { }

        StringBuilder sb = new StringBuilder();
        sb.Append("{\"dongle\":").Append(Json(dongle))
          .Append(",\"dongleErr\":").Append(Json(ddErr))
          .Append(",\"uuid\":").Append(Json(uuid))
          .Append(",\"biosSn\":").Append(Json(biosSerial))
          .Append('}');
        Console.Out.Write(sb.ToString());
        return 0;
    }

    static string Dongle(out string err)
    {
        err = "";
        try
        {
            byte[] buf = new byte[1024];
            ushort handle = 0, p1 = PW1, p2 = PW2, p3 = PW3, p4 = PW4;
            uint lp1 = 0, lp2 = 0;
            // The find call fills handle and lp1, and the same handle is reused by the open and
            // close calls.
            ushort rv = SecureDongle(SD_FIND, ref handle, ref lp1, ref lp2,
                ref p1, ref p2, ref p3, ref p4, ref buf[0]);
            if (rv != 0) { err = rv.ToString(); return ""; }
            // Uppercase hex with no padding, so 305419896 becomes "12345678".
            string keyId = lp1.ToString("X");
            // confirm it opens
            rv = SecureDongle(SD_OPEN, ref handle, ref lp1, ref lp2,
                ref p1, ref p2, ref p3, ref p4, ref buf[0]);
            // The "open " prefix keeps open failures apart from the bare numeric codes of find.
            // The close result is ignored.
            if (rv != 0) { err = "open " + rv; return ""; }
            SecureDongle(SD_CLOSE, ref handle, ref lp1, ref lp2, ref p1,
                ref p2, ref p3, ref p4, ref buf[0]);
            return keyId;
        }
        catch (DllNotFoundException) { err = "nodll"; }
        catch (BadImageFormatException) { err = "baddll"; }
        catch (Exception ex) { err = ex.GetType().Name; }
        return "";
    }

    // First Win32_ComputerSystemProduct.UUID, found by iteration.
    static string FirstUuid()
    {
        using (ManagementObjectSearcher mos =
            new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
            foreach (ManagementBaseObject mo in mos.Get())
            {
                object v = mo["UUID"];
                // Returns on the first object only. If the query yields no objects, the method
                // returns "".
                return v == null ? "" : v.ToString().Trim();
            }
        return "";
    }

    // Last Win32_BIOS.SerialNumber.
    static string LastBiosSerial()
    {
        string last = "";
        using (ManagementObjectSearcher mos =
            new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
            foreach (ManagementBaseObject mo in mos.Get())
            {
                object v = mo["SerialNumber"];
                // Each object overwrites last, so the final one wins.
                last = v == null ? "" : v.ToString();
            }
        return last;
    }

    // JSON string escaper: escape quote/backslash, \uXXXX for control and
    // anything outside printable ASCII.
    static string Json(string v)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in v ?? "")
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 0x20 || c > 0x7e) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
}
