/*
 * Stores a licence cache and a trial record as JSON encrypted with DPAPI for the current user. The
 * licence is kept in one file, and the trial is kept both in a file and in an HKCU registry value.
 * The static constructor first copies files and the registry value from older locations, so every
 * public call sees migrated data. MergeTrialData reads both trial copies, keeps the earliest start
 * and the latest last-seen time, and writes the result back to both, so deleting one copy does not
 * reset the trial. Read errors of any kind come back as null, and write errors are swallowed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DXFExport.Licence;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Licensing {
    internal static class LicenceStore {
        /// <summary>
        /// Extra DPAPI entropy that Protect and Unprotect must share; different bytes make every
        /// existing blob unreadable, and reads then return null.
        /// </summary>
        private static readonly byte[] entropy;

        static LicenceStore() {
            // Entropie DPAPI fixe - ne pas modifier
            entropy = Encoding.UTF8.GetBytes(AppConfig.Region);
            // Runs once, before the first use of any member, so data from older locations is in
            // place before the first read.
            MigrateLegacyStorage();
        }

        private static void MigrateLegacyStorage() {
            // 1) Migration des fichiers cache licence + essai depuis l'ancien
            //    dossier vers le nouveau dossier local, sans ecraser un
            //    fichier deja present.
            try {
                string appLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string oldDir = Path.Combine(appLocal, AppConfig.BuildChannel);
                string newDir = Path.Combine(appLocal, AppConfig.Locale);
                // Nothing is migrated when the old directory is absent, and an existing file in
                // the new directory is never overwritten, so repeated runs change nothing.
                if (Directory.Exists(oldDir)) {
                    Directory.CreateDirectory(newDir);
                    string[] filenames = new string[] { Strings.LicenceCacheFileName(), Strings.TrialFileName() };
                    foreach (string fn in filenames) {
                        string oldPath = Path.Combine(oldDir, fn);
                        string newPath = Path.Combine(newDir, fn);
                        if (File.Exists(oldPath) && !File.Exists(newPath)) {
                            File.Copy(oldPath, newPath);
                        }
                    }
                }
            } catch { /* best effort */ }

            // 2) Migration cle HKCU : copie du blob d essai chiffre depuis
            //    l ancienne cle vers la nouvelle si celle-ci ne l a pas encore.
            try {
                // This return leaves the whole method, which is why the file step runs first;
                // placed earlier, it would skip the file copy.
                using (RegistryKey oldRoamKey = Registry.CurrentUser.OpenSubKey(AppConfig.BaseUrl)) {
                    if (oldRoamKey != null && oldRoamKey.GetValue(Strings.TrialRegistryValueName()) != null) {
                        // Cle Local deja presente : déjà migrée
                        return;
                    }
                }
                using (RegistryKey oldKey = Registry.CurrentUser.OpenSubKey(AppConfig.ReleaseTrack)) {
                    object old = oldKey != null ? oldKey.GetValue(Strings.TrialRegistryValueName()) : null;
                    if (old == null) return;
                    // The old value is copied as it is, whatever its registry type, while
                    // ReadRegistry only accepts a string.
                    using (RegistryKey roamKey = Registry.CurrentUser.CreateSubKey(AppConfig.BaseUrl)) {
                        if (roamKey != null) {
                            roamKey.SetValue(Strings.TrialRegistryValueName(), old);
                        }
                    }
                }
            } catch { /* best effort */ }
        }

        /// <summary>
        /// Creates the folder on every call, so reads and writes never meet a missing directory.
        /// </summary>
        private static string GetDataDirectory() {
            // Environment.SpecialFolder.LocalApplicationData = %LocalAppData%
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppConfig.Locale);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string GetLicencePath() {
            return Path.Combine(GetDataDirectory(), Strings.LicenceCacheFileName());
        }

        private static string GetTrialPath() {
            return Path.Combine(GetDataDirectory(), Strings.TrialFileName());
        }

        public static LicenceCache LoadLicence() {
            return ReadFile<LicenceCache>(GetLicencePath());
        }

        public static void SaveLicence(LicenceCache cache) {
            WriteFile<LicenceCache>(GetLicencePath(), cache);
        }

        public static void DeleteLicenceFile() {
            try { if (File.Exists(GetLicencePath())) File.Delete(GetLicencePath()); }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Reading both copies and writing the merge back restores whichever copy was deleted.
        /// </summary>
        public static EssaiData MergeTrialData(DateTime maintenantUtc) {
            // Charge depuis les 2 stockages (fichier machine + cle HKCU).
            EssaiData machine = ReadFile<EssaiData>(GetTrialPath());
            EssaiData hkcu = ReadRegistry<EssaiData>();

            // Example: file start day 3 and last seen day 9, registry start day 5 and last seen
            // day 12; the merge gives start day 3 and last seen day 12.
            EssaiData essai;
            if (machine == null && hkcu == null) {
                // With no copy at all a new trial starts now, with start and last-seen equal.
                essai = new EssaiData { DebutUtc = maintenantUtc, DerniereVueUtc = maintenantUtc };
            } else if (machine == null) {
                // Trial present dans le HKCU seul. On le restitue tel quel.
                essai = hkcu;
            } else if (hkcu == null) {
                // Trial present dans le fichier machine seul. On le restitue.
                essai = machine;
            } else {
                // Fusion : DebutUtc du plus ancien et DerniereVueUtc du plus
                // recent. Le trial reste acquis meme si un des deux stockages
                // est efface.
                essai = new EssaiData {
                    DebutUtc = (machine.DebutUtc < hkcu.DebutUtc) ? machine.DebutUtc : hkcu.DebutUtc,
                    DerniereVueUtc = (machine.DerniereVueUtc > hkcu.DerniereVueUtc) ? machine.DerniereVueUtc : hkcu.DerniereVueUtc
                };
            }
            // Saved on every path, including a new trial, so both copies exist after the first
            // call.
            SaveTrialData(essai);
            return essai;
        }

        public static void SaveTrialData(EssaiData essai) {
            // Sauvegarde dans les deux stockages (fichier machine + cle HKCU).
            WriteFile<EssaiData>(GetTrialPath(), essai);
            WriteRegistry<EssaiData>(essai);
        }

        // ---------- Fichiers chiffres DPAPI ----------

        private static T ReadFile<T>(string path) where T : class {
            // A missing file, corrupt bytes, a blob from another user or different entropy all
            // give null, which MergeTrialData treats as no copy.
            try {
                if (!File.Exists(path)) return null;
                byte[] encrypted = File.ReadAllBytes(path);
                return Unprotect<T>(encrypted);
            } catch {
                return null;
            }
        }

        private static void WriteFile<T>(string path, T data) {
            // Exceptions are swallowed, so the caller cannot tell whether the write happened.
            try {
                byte[] encrypted = Protect<T>(data);
                File.WriteAllBytes(path, encrypted);
            } catch { /* Fallback silencieux */ }
        }

        // ---------- Cle registre chiffree DPAPI ----------

        private static T ReadRegistry<T>() where T : class {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppConfig.BaseUrl)) {
                    // The blob is stored as Base64 text; with as string, a value of any other type
                    // reads as absent.
                    string b64 = key != null ? key.GetValue(Strings.TrialRegistryValueName()) as string : null;
                    if (string.IsNullOrEmpty(b64)) return null;
                    byte[] encrypted = Convert.FromBase64String(b64);
                    return Unprotect<T>(encrypted);
                }
            } catch {
                return null;
            }
        }

        private static void WriteRegistry<T>(T data) {
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConfig.BaseUrl)) {
                    if (key == null) return;
                    byte[] encrypted = Protect<T>(data);
                    key.SetValue(Strings.TrialRegistryValueName(), Convert.ToBase64String(encrypted));
                }
            } catch { /* Fallback silencieux */ }
        }

        // ---------- DPAPI helpers ----------

        private static byte[] Protect<T>(T data) {
            // The object becomes JSON, which is encoded as UTF-8 before DPAPI encrypts it for the
            // current user.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = ser.Serialize(data);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            return ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        }

        private static T Unprotect<T>(byte[] encrypted) where T : class {
            // Throws on a blob from another user or with different entropy; every caller catches
            // this and returns null.
            byte[] plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = Encoding.UTF8.GetString(plain);
            return ser.Deserialize<T>(json);
        }
    }
}
