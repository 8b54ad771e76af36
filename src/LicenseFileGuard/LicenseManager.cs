/*
 * Binds a license file in the application directory to the current machine and checks the terms
 * stored in it. BuildLicenseText hashes three hardware identifiers into one machine hash and
 * hashes the allowed entries. It encrypts the expiry, seat count and host list with one fixed AES
 * key, then joins the five fields with a hashed separator; SaveLicense writes that text to
 * License.dat. Each check re-reads the file through LoadLicense and tests one field, and a fixed
 * marker string in a field means that term has no limit. Identifiers come from wmic on Windows and
 * from system files elsewhere.
 */
using LicenseData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LicenseFileGuard
{
    internal class LicenseManager
    {
        /// <summary>
        /// Full path of License.dat in the application base directory; every check reads it and
        /// SaveLicense overwrites it.
        /// </summary>
        private readonly string licenseFilePath;

        public LicenseManager()
        {
            licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License.dat");
        }

        /// <summary>
        /// Starts fileName with "/c " plus the command, hidden and with both streams redirected,
        /// and returns standard output. Any text on standard error throws with that text added to
        /// the message, and a null process gives null.
        /// </summary>
        private string RunCommand(string fileName, string command)
        {
            Process process = Process.Start(new ProcessStartInfo(fileName)
            {
                Arguments = "/c " + command,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });

            if (process == null)
                return null;

            process.WaitForExit();
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            if (!string.IsNullOrEmpty(error))
                throw new Exception("读取品牌／型号／序列号，获取失败：" + error);

            return output;
        }

        /// <summary>
        /// First of the three machine hash inputs. On Windows it is the serial of disk 0 from wmic,
        /// with the header word, carriage returns and spaces removed; elsewhere it is the trimmed
        /// text of /etc/hostname.
        /// </summary>
        internal string ReadMachineId()
        {
            if (IsWindows())
                return RunCommand("cmd", "wmic diskdrive where index=0 get serialnumber").Replace("\r", "").Replace("SerialNumber", "").Replace("\r\n", "").Replace(" ", "");
            else
                return ReadFileText("/etc/hostname");
        }

        internal string ReadFileText(string path)
        {
            return File.ReadAllText(path).Trim();
        }

        /// <summary>
        /// Second machine hash input. On Windows it is the baseboard serial; elsewhere it joins the
        /// DMI chassis vendor, board name and board serial with hyphens, e.g. "A-B-C".
        /// </summary>
        internal string GetSystemFingerprint()
        {
            if (IsWindows())
                return RunCommand("cmd", "wmic baseboard get serialnumber").Replace("\r", "").Replace("SerialNumber", "").Replace("\r\n", "").Replace(" ", "");
            else
            {
                string vendor = ReadFileText("/sys/class/dmi/id/chassis_vendor");
                string board = ReadFileText("/sys/class/dmi/id/board_name");
                string serial = ReadFileText("/sys/class/dmi/id/board_serial");
                string fingerprint = vendor + "-" + board + "-" + serial;
                if (string.IsNullOrEmpty(fingerprint))
                    fingerprint = "Null";

                return fingerprint;
            }
        }

        /// <summary>
        /// Third input. On Windows it is the BIOS serial; elsewhere it is the DMI product UUID,
        /// then the D-Bus machine id if that is empty, then "Null" if both are empty. A missing
        /// file throws from ReadFileText instead of moving on to the next source.
        /// </summary>
        internal string GetBoardSerial()
        {
            if (IsWindows())
                return RunCommand("cmd", "wmic bios get serialnumber").Replace("\r", "").Replace("SerialNumber", "").Replace("\r\n", "").Replace(" ", "");
            else
            {
                string uuid = ReadFileText("/sys/class/dmi/id/product_uuid");
                if (string.IsNullOrEmpty(uuid))
                    uuid = ReadFileText("/var/lib/dbus/machine-id");

                if (string.IsNullOrEmpty(uuid))
                    uuid = "Null";

                return uuid;
            }
        }

        /// <summary>
        /// Each input runs through SHA-512, SHA-384, SHA-256 and SHA-512, each step hashing the
        /// previous Base64 text, which gives 88 characters per input. The three results are joined
        /// into 264 characters, hashed with SHA-512, then with SHA-256, so the result is a
        /// 44-character Base64 string. Changing the input order changes the hash.
        /// </summary>
        private string ComputeMachineHash(string first, string second, string third)
        {
            string firstSha512 = ComputeSha512(first);
            string firstSha384 = ComputeSha384(firstSha512);
            string firstSha256 = ComputeSha256(firstSha384);
            string firstHash = ComputeSha512(firstSha256);

            string secondSha512 = ComputeSha512(second);
            string secondSha384 = ComputeSha384(secondSha512);
            string secondSha256 = ComputeSha256(secondSha384);
            string secondHash = ComputeSha512(secondSha256);

            string thirdSha512 = ComputeSha512(third);
            string thirdSha384 = ComputeSha384(thirdSha512);
            string thirdSha256 = ComputeSha256(thirdSha384);
            string thirdHash = ComputeSha512(thirdSha256);

            string combined = ComputeSha512(firstHash + secondHash + thirdHash);
            return ComputeSha256(combined);
        }

        /// <summary>
        /// Separator between the five license fields. It is the Base64 SHA-384 of the Base64
        /// SHA-512 of a fixed seed, so every call yields the same 64-character string.
        /// </summary>
        private string GetSeparator()
        {
            string seed = ComputeSha512("SEPARATOR_SEED_PLACEHOLDER");
            return ComputeSha384(seed);
        }

        /// <summary>
        /// Appends a fixed salt, then chains SHA-512, SHA-384, SHA-256 and SHA-512 to give 88
        /// Base64 characters. IsEntryListed needs this exact chain to find an entry's hash inside
        /// Title.
        /// </summary>
        private string HashEntry(string entry)
        {
            string salted = entry + "SALT_PLACEHOLDER";
            string sha512 = ComputeSha512(salted);
            string sha384 = ComputeSha384(sha512);
            string sha256 = ComputeSha256(sha384);
            return ComputeSha512(sha256);
        }

        /// <summary>
        /// Encrypt and Decrypt share one fixed key and IV. These must stay identical, or existing
        /// license files can no longer be read.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            return EncryptAes(plainText, "KEY_PLACEHOLDER_", "IV_PLACEHOLDER__");
        }

        /// <summary>
        /// Key bytes come from UTF-8 and IV bytes from ASCII. The key must be 16, 24 or 32 bytes
        /// and the IV 16 bytes for Rijndael's default 128-bit block, or the assignments throw. The
        /// result is the Base64 of the padded ciphertext.
        /// </summary>
        public static string EncryptAes(string plainText, string key, string iv)
        {
            SymmetricAlgorithm algorithm = Rijndael.Create();
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            algorithm.Key = Encoding.UTF8.GetBytes(key);
            algorithm.IV = Encoding.ASCII.GetBytes(iv);

            MemoryStream stream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(stream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // FlushFinalBlock writes the padded last block, so ToArray must come after it or the
            // final block would be missing.
            cryptoStream.FlushFinalBlock();

            byte[] encrypted = stream.ToArray();
            cryptoStream.Close();
            stream.Close();

            return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string cipherText)
        {
            return DecryptAes(cipherText, "KEY_PLACEHOLDER_", "IV_PLACEHOLDER__");
        }

        public static string DecryptAes(string cipherText, string key, string iv)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            SymmetricAlgorithm algorithm = Rijndael.Create();
            algorithm.Key = Encoding.UTF8.GetBytes(key);
            algorithm.IV = Encoding.ASCII.GetBytes(iv);

            // The buffer is sized by the Base64 text length, which is never shorter than the
            // decoded plaintext. Unused trailing bytes stay zero and are removed by the Replace on
            // return.
            byte[] buffer = new byte[cipherText.Length];

            MemoryStream stream = new MemoryStream(cipherBytes);
            CryptoStream cryptoStream = new CryptoStream(stream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);
            cryptoStream.Read(buffer, 0, buffer.Length);
            cryptoStream.Close();
            stream.Close();

            return Encoding.UTF8.GetString(buffer).Replace("\0", "");
        }

        /// <summary>
        /// Each Compute method hashes the Encoding.Default bytes of text and returns Base64: 28
        /// characters for SHA-1, 44 for SHA-256, 64 for SHA-384 and 88 for SHA-512.
        /// </summary>
        public string ComputeSha1(string text)
        {
            byte[] bytes = Encoding.Default.GetBytes(text);
            SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();
            return Convert.ToBase64String(provider.ComputeHash(bytes));
        }

        public string ComputeSha256(string text)
        {
            byte[] bytes = Encoding.Default.GetBytes(text);
            SHA256CryptoServiceProvider provider = new SHA256CryptoServiceProvider();
            return Convert.ToBase64String(provider.ComputeHash(bytes));
        }

        public string ComputeSha384(string text)
        {
            byte[] bytes = Encoding.Default.GetBytes(text);
            SHA384CryptoServiceProvider provider = new SHA384CryptoServiceProvider();
            return Convert.ToBase64String(provider.ComputeHash(bytes));
        }

        public string ComputeSha512(string text)
        {
            byte[] bytes = Encoding.Default.GetBytes(text);
            SHA512CryptoServiceProvider provider = new SHA512CryptoServiceProvider();
            return Convert.ToBase64String(provider.ComputeHash(bytes));
        }

        /// <summary>
        /// These wrappers name the field that each call handles, but all of them use the same fixed
        /// key.
        /// </summary>
        private string EncryptExpiry(string value)
        {
            return Encrypt(value);
        }

        internal string DecryptField(string value)
        {
            return Decrypt(value);
        }

        private string EncryptSeatCount(string value)
        {
            return Encrypt(value);
        }

        private string DecryptSeatCount(string value)
        {
            return Decrypt(value);
        }

        /// <summary>
        /// Joins hosts with a fixed delimiter before encrypting. A null or empty list stores the
        /// marker, which IsHostAllowed treats as allowing every host.
        /// </summary>
        private string EncryptHostList(List<string> hosts)
        {
            string text = "JmQby1nwtr";
            if (hosts != null && hosts.Count > 0)
                text = string.Join("^HwAkOHj7En", hosts);

            return Encrypt(text);
        }

        private string DecryptHostList(string value)
        {
            return Decrypt(value);
        }

        /// <summary>
        /// Reads and parses the whole file on every call, so each check sees the current file and
        /// throws if the file is missing.
        /// </summary>
        private ValueRecord LoadLicense()
        {
            string content = File.ReadAllText(licenseFilePath);
            return ParseLicense(content);
        }

        /// <summary>
        /// Splits on the separator and takes the first five parts in the order BuildLicenseText
        /// writes them. Fewer than five parts throws IndexOutOfRangeException, and extra parts are
        /// ignored.
        /// </summary>
        internal ValueRecord ParseLicense(string content)
        {

            ValueRecord record = new ValueRecord();
            string separator = GetSeparator();
            string[] parts = content.Split(new string[] { separator }, StringSplitOptions.None);
            record.Identifier = parts[0];
            record.Title = parts[1];
            record.Category = parts[2];
            record.Note = parts[3];
            record.Owner = parts[4];
            return record;
        }

        public void SaveLicense(string first, string second, string third, List<string> entries, string expiry, string seatCount, List<string> hosts)
        {
            string text = BuildLicenseText(first, second, third, entries, expiry, seatCount, hosts);

            File.WriteAllText(licenseFilePath, text);
        }

        public string BuildLicenseText(string first, string second, string third, List<string> entries, string expiry, string seatCount, List<string> hosts)
        {
            ValueRecord record = new ValueRecord();
            // If any identifier is null or empty, the hash is built from the marker three times.
            // IsMachineLicensed accepts that hash on any machine.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second) || string.IsNullOrEmpty(third))
            {
                record.Identifier = ComputeMachineHash("JmQby1nwtr", "JmQby1nwtr", "JmQby1nwtr");
            }
            else
            {
                record.Identifier = ComputeMachineHash(first, second, third);
            }

            // Entry hashes are joined with no delimiter; each is 88 characters, so three entries
            // give a 264-character Title.
            if (entries != null && entries.Count > 0)
            {
                string hashes = "";
                foreach (string entry in entries)
                {
                    hashes += HashEntry(entry);
                }

                record.Title = hashes;
            }
            else
            {
                record.Title = HashEntry("JmQby1nwtr");
            }

            // An empty expiry or seat count stores the encrypted marker, which the checks read
            // back as no limit.
            record.Category = string.IsNullOrEmpty(expiry) ? EncryptExpiry("JmQby1nwtr") : EncryptExpiry(expiry);
            record.Note = string.IsNullOrEmpty(seatCount) ? EncryptSeatCount("JmQby1nwtr") : EncryptSeatCount(seatCount);
            record.Owner = EncryptHostList(hosts);

            string separator = GetSeparator();
            // This field order must match the indexes in ParseLicense.
            return record.Identifier + separator + record.Title + separator + record.Category + separator + record.Note + separator + record.Owner;
        }

        public bool IsMachineLicensed()
        {
            // The three live identifiers go in the same order BuildLicenseText received them. The
            // file passes if its Identifier equals either this hash or the all-marker hash.
            string machineHash = ComputeMachineHash(ReadMachineId(), GetSystemFingerprint(), GetBoardSerial());
            string unrestrictedHash = ComputeMachineHash("JmQby1nwtr", "JmQby1nwtr", "JmQby1nwtr");
            ValueRecord record = LoadLicense();

            if (unrestrictedHash == record.Identifier)
                return true;

            if (machineHash == record.Identifier)
                return true;

            return false;
        }

        public bool IsEntryListed(string entry)
        {
            string hash = HashEntry(entry);
            // Substring search over the joined entry hashes; it returns true when the entry's
            // 88-character hash appears anywhere in Title.
            if (LoadLicense().Title.Contains(hash))
                return true;
            return false;
        }

        public bool IsWithinExpiry()
        {
            ValueRecord record = LoadLicense();
            string expiry = DecryptField(record.Category);
            if (expiry == "JmQby1nwtr")
                return true;

            DateTime now = DateTime.Now;
            // DateTime.Parse uses the current culture and throws on text it cannot read. The
            // comparison is strict, so at the exact expiry instant the check already fails.
            DateTime expiryDate = DateTime.Parse(expiry);

            if (now < expiryDate)
                return true;

            return false;
        }

        public bool IsWithinGracePeriod(string licenseText, int days)
        {
            ValueRecord record = ParseLicense(licenseText);
            string expiry = DecryptField(record.Category);
            if (expiry == "JmQby1nwtr")
                return true;

            DateTime now = DateTime.Now;
            DateTime expiryDate = DateTime.Parse(expiry);

            // Passes only when expiry is more than days away. With expiry 10 days ahead, days 7
            // passes and days 14 fails; a negative days shifts the test into the past.
            if (now.AddDays(days) < expiryDate)
                return true;

            return false;
        }

        public bool IsSeatCountAllowed(int count)
        {
            ValueRecord record = LoadLicense();
            string seats = DecryptSeatCount(record.Note);
            if (seats == "JmQby1nwtr")
                return true;

            // A count equal to the limit is allowed: a limit of 5 accepts 5 and rejects 6. Text
            // that is not an integer throws FormatException.
            int maxSeats = int.Parse(seats);
            if (count <= maxSeats)
                return true;
            return false;
        }

        public bool IsHostAllowed(string host)
        {
            ValueRecord record = LoadLicense();
            string hosts = DecryptHostList(record.Owner);
            if (hosts == "JmQby1nwtr")
                return true;

            // Substring test on the joined text, so a host matches wherever it appears in the
            // decrypted list, delimiters included.
            if (hosts.Contains(host))
                return true;

            return false;
        }

        /// <summary>
        /// Any platform other than MacOSX, Unix and Xbox counts as Windows, which makes the
        /// identifier methods use wmic.
        /// </summary>
        private bool IsWindows()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.MacOSX || os.Platform == PlatformID.Unix || os.Platform == PlatformID.Xbox)
                return false;

            return true;
        }
    }
}
