/*
 * Runs end-to-end checks of licence verification, autostart registry handling and folder packing,
 * throwing on the first failed expectation and printing a PASS line after each group. The licence
 * checks create a throwaway RSA key, sign "FQ1." plus a machine id, and pass valid, foreign,
 * tampered and malformed codes through LicenseGate. The autostart checks work under a freshly
 * named current-user registry key, and the folder checks round-trip a temporary tree through
 * Protocol. Every group removes its temporary directory or key in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

static class AppFeaturesTests {
    public static void Run() {
        string machine = LicenseGate.MachineId();
        // A fixed 64-character id used as the foreign machine in the negative cases.
        string other = new string('a', 64);
        string root = Path.Combine(Path.GetTempPath(), "lan-license-test-" + Guid.NewGuid().ToString("N"));
        string license = Path.Combine(root, "license.txt");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024)) {
            rsa.PersistKeyInCsp = false;
            // Passing false exports only the public key, which is enough for LicenseGate to check
            // signatures but not to make them.
            string key = rsa.ToXmlString(false);
            // The signed bytes are "FQ1." plus the id, matching the first two parts of the code
            // format "FQ1.<id>.<base64 signature>".
            Func<string, byte[]> sign = id => rsa.SignData(Encoding.ASCII.GetBytes("FQ1." + id), "SHA256");
            string code = "FQ1." + machine + "." + Convert.ToBase64String(sign(machine));
            byte[] tampered = sign(machine);
            // Flipping one bit keeps the Base64 text well formed and the same length, so only the
            // signature check itself can reject it.
            tampered[10] ^= 1;
            if (!LicenseGate.Verify(code, machine, key)) throw new Exception("Signed licence for this machine refused");
            // Rejected in order: a genuine signature for another id, the tampered signature, no
            // signature part, non-Base64 text and an empty string.
            foreach (string bad in new[] { "FQ1." + other + "." + Convert.ToBase64String(sign(other)),
                "FQ1." + machine + "." + Convert.ToBase64String(tampered), "FQ1." + machine, "FQ1." + machine + ".%%%", "" })
                if (LicenseGate.Verify(bad, machine, key)) throw new Exception("Invalid licence accepted: " + bad);
            try {
                bool refused = false;
                // Save is expected to check the code first, throwing ArgumentException and writing
                // no file when it fails.
                try { LicenseGate.Save(license, "FQ1." + machine + "." + Convert.ToBase64String(tampered), machine, key); }
                catch (ArgumentException) { refused = true; }
                if (!refused || File.Exists(license)) throw new Exception("Invalid licence must not be saved");
                if (LicenseGate.IsActivated(license, machine, key)) throw new Exception("Missing licence file activates");
                // The surrounding space and newline must not stop the code from being saved and
                // then accepted.
                LicenseGate.Save(license, " " + code + "\n", machine, key);
                // The same file checked against the other id must fail, so activation is bound to
                // the machine id.
                if (!LicenseGate.IsActivated(license, machine, key) || LicenseGate.IsActivated(license, other, key))
                    throw new Exception("Saved licence must activate this machine only");
            } finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
        Console.WriteLine("PASS: licence signature for this machine, other machine, tampered and malformed codes, save and activation");

        // A random subkey keeps test runs apart and holds its own Run key, so DeleteSubKeyTree
        // below removes everything the test wrote.
        string app = @"Software\LanTransfer-Test-" + Guid.NewGuid().ToString("N"), run = app + @"\Run";
        try {
            StartupSetting.Set(true, "/opt/飞桥/LanTransfer.exe", run, app);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                if (!StartupSetting.Enabled(app) || (string)key.GetValue("LanTransfer") != "\"/opt/飞桥/LanTransfer.exe\" --startup")
                    throw new Exception("Autostart must register the --startup command line");
            StartupSetting.Set(false, "/opt/飞桥/LanTransfer.exe", run, app);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                if (StartupSetting.Enabled(app) || key.GetValue("LanTransfer") != null)
                    throw new Exception("Turning autostart off must remove the Run value");
        } finally { Registry.CurrentUser.DeleteSubKeyTree(app, false); }
        Console.WriteLine("PASS: autostart on and off");
    }
}

static class FeatureTests {
    public static void Run() {
        string root = Path.Combine(Path.GetTempPath(), "lan-folder-test-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(root, "资料"), received = Path.Combine(root, "收到");
        Directory.CreateDirectory(Path.Combine(source, "空目录"));
        Directory.CreateDirectory(Path.Combine(source, "子"));
        File.WriteAllText(Path.Combine(source, "子", "内容.txt"), "folder contents");
        try {
            // PackFolder returns an archive path, which the inner finally deletes.
            string archive = Protocol.PackFolder(source);
            try {
                string first = Protocol.UnpackFolder(archive, received, "资料");
                if (first != Path.Combine(received, "资料") || !Directory.Exists(Path.Combine(first, "空目录"))
                    || File.ReadAllText(Path.Combine(first, "子", "内容.txt")) != "folder contents")
                    throw new Exception("Folder pack/unpack lost contents");
                // Unpacking the same archive again must add " (1)" to the name rather than
                // overwrite the first copy.
                if (Protocol.UnpackFolder(archive, received, "资料") != Path.Combine(received, "资料 (1)"))
                    throw new Exception("Second folder of the same name must be renamed");
            } finally { File.Delete(archive); }
            string unsafeArchive = Path.Combine(root, "unsafe.zip"), unsafeTarget = Path.Combine(root, "unsafe");
            // This archive holds a "../x" entry that would resolve outside the target directory.
            using (ZipArchive zip = ZipFile.Open(unsafeArchive, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("../x").Open()))
                writer.Write("escape");
            bool refused = false;
            try { Protocol.UnpackFolder(unsafeArchive, unsafeTarget, "unsafe"); }
            catch (InvalidDataException) { refused = true; }
            // The target directory must exist but be empty, and nothing may appear at root/x.
            if (!refused || Directory.GetFileSystemEntries(unsafeTarget).Length != 0 || File.Exists(Path.Combine(root, "x")))
                throw new Exception("Unsafe folder entry accepted");
        } finally { Directory.Delete(root, true); }
        Console.WriteLine("PASS: folder pack/unpack with empty folder, unsafe entry refused, same-name folder renamed");
    }
}
