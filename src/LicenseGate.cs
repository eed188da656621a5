/*
 * Gates the program behind a per-computer activation code. MachineId derives a 64-character
 * lowercase hex id by hashing a hardware UUID read through WMI, or the Windows MachineGuid from
 * the registry when no usable UUID is found, and caches it for the process. Verify accepts a code
 * only if it has the shape FQ1.id.signature, carries this computer's id, and has an RSA SHA-256
 * signature over "FQ1.id" that checks against the public key embedded as a resource. Ensure reads
 * the saved code from local application data. If that code is missing or invalid and this is not
 * the startup check, Ensure opens ActivationWindow, where a pasted code is verified by Save before
 * it is written.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class LicenseGate
{
    /// <summary>
    /// Cached result of MachineId, null until the first successful call, so later calls skip WMI
    /// and the registry.
    /// </summary>
    static string identity;
    public static string PublicKey
    {
        get
        {
            // Reads the embedded resource again on each access and returns the XML key text that
            // Verify passes to FromXmlString.
            using (Stream stream = typeof(LicenseGate).Assembly.GetManifestResourceStream("license-public"))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }

    public static string LicensePath
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "LanTransfer", "license.txt");
        }
    }

    public static string MachineId()
    {
        if (identity != null)
            return identity;
        // Stays empty when no acceptable UUID is found, which sends control to the registry
        // fallback below.
        string parts = "";
        try
        {
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct"))
                foreach (ManagementObject result in search.Get())
                {
                    string value = Convert.ToString(result["UUID"]).Trim().ToUpperInvariant();
                    Guid parsed;
                    // UUIDs that fail to parse, are all zeros, or are all F's are skipped, and the
                    // first acceptable one is used.
                    if (Guid.TryParse(value, out parsed) && parsed != Guid.Empty &&
                        value != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    {
                        parts = "UUID|" + value;
                        break;
                    }
                }
        }
        catch (ManagementException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (UnauthorizedAccessException) { }
        catch (NotImplementedException) { }
        // Also reached when WMI threw one of the caught exceptions, so the registry can still
        // supply an id.
        if (parts.Length == 0)
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                RegistryView.Registry64))
            using (RegistryKey cryptography = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography"))
            {
                // A missing key or empty value throws rather than hashing an empty id; Ensure does
                // not catch this exception.
                string guid = cryptography == null ? "" :
                    Convert.ToString(cryptography.GetValue("MachineGuid"));
                if (String.IsNullOrWhiteSpace(guid))
                    throw new InvalidOperationException("无法读取电脑标识，请联系支持，不要付款。");
                parts = "WINDOWS|" + guid.Trim().ToUpperInvariant();
            }
        // The "UUID|" or "WINDOWS|" tag inside the hashed text keeps the two sources distinct. The
        // 32 hash bytes become "AB-CD-…" from BitConverter, and the dashes are then stripped and
        // the text lowercased, giving 64 hex characters.
        using (SHA256 sha = SHA256.Create())
            identity = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Feiqiao|1|" + parts)))
                                    .Replace("-", "").ToLowerInvariant();
        return identity;
    }

    // code: FQ1.machine.signature
    public static bool Verify(string code, string machine, string publicKey)
    {
        // Bad Base64, malformed key XML and other argument errors are caught below and turned into
        // false, so callers only ever see true or false.
        try
        {
            // The 1024-character cap matches the MaxLength of the window's code box.
            if (String.IsNullOrEmpty(code) || code.Length > 1024)
                return false;
            string[] parts = code.Trim().Split('.');
            // parts[1] must equal this computer's id exactly, so a code issued for another
            // computer fails here before any cryptography. The regex rejects ids that are not 64
            // lowercase hex characters.
            if (parts.Length != 3 || parts[0] != "FQ1" || parts[1] != machine ||
                !Regex.IsMatch(machine, "^[a-f0-9]{64}$"))
                return false;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being persisted in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // The signed data is exactly the first two fields joined again by a dot, in ASCII.
                return rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), "SHA256",
                                      Convert.FromBase64String(parts[2]));
            }
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
    }

    public static bool IsActivated(string path, string machine, string publicKey)
    {
        try
        {
            // A missing file or folder raises an IOException subtype, so a fresh install reads as
            // not activated.
            return Verify(File.ReadAllText(path), machine, publicKey);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static void Save(string path, string code, string machine, string publicKey)
    {
        // Only verified codes are ever written. The message of this exception is shown in the
        // window's status label.
        if (!Verify(code, machine, publicKey))
            throw new ArgumentException("授权码无效或属于其他电脑。请复制此电脑订单中的完整授权码。");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The code is stored trimmed and without a byte-order mark.
        File.WriteAllText(path, code.Trim(), new UTF8Encoding(false));
    }

    /// <summary>
    /// With startup true, this call never shows UI and only reports the saved state. Otherwise it
    /// shows the dialog modally and returns true only when activation succeeded there.
    /// </summary>
    public static bool Ensure(bool startup)
    {
        string machine = MachineId();
        string key = PublicKey;
        if (IsActivated(LicensePath, machine, key))
            return true;
        if (startup)
            return false;
        using (ActivationWindow window = new ActivationWindow(machine, key))
            return window.ShowDialog() == DialogResult.OK;
    }
}

internal sealed class ActivationWindow : Form
{
    public ActivationWindow(string machine, string key)
    {
        Text = "飞桥互传 · 一机一码激活";
        ClientSize = new Size(610, 440);
        StartPosition = FormStartPosition.CenterScreen;
        // The icon is cloned so the form keeps its own copy after the stream and the temporary
        // icon are disposed. A missing resource leaves the default icon.
        using (Stream iconStream = typeof(LicenseGate).Assembly.GetManifestResourceStream("icon0"))
            if (iconStream != null)
                using (Icon icon = new Icon(iconStream))
                    Icon = (Icon)icon.Clone();
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.FromArgb(243, 246, 242);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        Label title = new Label();
        title.Text = "飞桥互传  ·  ¥1.99 / 台";
        title.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
        title.Location = new Point(24, 22); title.Size = new Size(560, 40);
        Controls.Add(title);
        Label purchase = new Label();
        purchase.Text = "每台电脑独立授权，激活后可离线使用。两台电脑互传各需一份授权。";
        purchase.Location = new Point(24, 74); purchase.Size = new Size(565, 42);
        Controls.Add(purchase);
        Controls.Add(new Label { Text = "本机机器码", Location = new Point(24, 124), AutoSize = true });
        TextBox mid = new TextBox();
        mid.Text = machine; mid.ReadOnly = true; mid.Location = new Point(24, 151); mid.Size = new Size(452, 30);
        Controls.Add(mid);
        Button copy = new Button();
        copy.Text = "复制机器码"; copy.Location = new Point(484, 149); copy.Size = new Size(104, 34);
        // Clipboard failures are shown in a message box instead of propagating.
        copy.Click += delegate { try { Clipboard.SetText(machine); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "复制失败"); } };
        Controls.Add(copy);
        LinkLabel link = new LinkLabel();
        link.Text = "打开官网购买 ¥1.99 → 手机人工核款后领取授权码";
        link.Location = new Point(24, 196); link.Size = new Size(560, 26);
        link.LinkClicked += delegate {
            // Opens the order page with the machine id in the query string.
            try { System.Diagnostics.Process.Start("https://shop.example/order/?machine=" + machine); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "打开官网失败"); }
        };
        Controls.Add(link);
        Controls.Add(new Label { Text = "粘贴完整授权码", Location = new Point(24, 238), AutoSize = true });
        TextBox code = new TextBox();
        code.Multiline = true; code.ScrollBars = ScrollBars.Vertical;
        code.Location = new Point(24, 266); code.Size = new Size(564, 82); code.MaxLength = 1024;
        Controls.Add(code);
        Label status = new Label(); status.Location = new Point(24, 354); status.Size = new Size(560, 34);
        status.ForeColor = Color.DarkRed; Controls.Add(status);
        Button activate = new Button();
        activate.Text = "激活并开始使用"; activate.Location = new Point(384, 394); activate.Size = new Size(204, 34);
        activate.BackColor = Color.FromArgb(39, 116, 97); activate.ForeColor = Color.White;
        activate.FlatStyle = FlatStyle.Flat;
        activate.Click += delegate {
            // DialogResult is set to OK only after Save succeeds, which makes Ensure return true.
            // Any failure keeps the dialog open and puts the message in status.
            try { LicenseGate.Save(LicenseGate.LicensePath, code.Text, machine, key); DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        // Pressing Enter triggers activation.
        Controls.Add(activate); AcceptButton = activate;
    }
}
