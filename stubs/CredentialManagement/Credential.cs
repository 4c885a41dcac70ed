// Replacement for the CredentialManagement package (a wrapper of Windows Credential Manager), which
// is not served here. Credentials are kept for real in a file in the user's local application data,
// one line a credential keyed by type and target: Load finds what Save stored, across runs, and
// Delete removes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CredentialManagement
{
    /// <summary>
    /// Only Generic is defined here, with the Windows value 1. The package's enums also have other
    /// credential and persistence types.
    /// </summary>
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        LocalComputer = 2
    }

    public class Credential : IDisposable
    {
        private static readonly string storePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManagement", "credentials.txt");

        public string Target { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;
        public string Username { get; set; }
        public string Password { get; set; }

        public bool Load()
        {
            string[] fields = readStore().FirstOrDefault(isThis);
            if (fields == null) return false;
            PersistanceType = (PersistanceType)Enum.Parse(typeof(PersistanceType), fields[2]);
            Username = fields[3];
            Password = fields[4];
            return true;
        }

        public bool Save()
        {
            if (string.IsNullOrEmpty(Target)) return false;
            List<string[]> entries = readStore().Where(fields => !isThis(fields)).ToList();
            entries.Add(new[] { Type.ToString(), Target, PersistanceType.ToString(), Username ?? "", Password ?? "" });
            return writeStore(entries);
        }

        public bool Delete()
        {
            List<string[]> entries = readStore();
            int removed = entries.RemoveAll(isThis);
            return removed > 0 && writeStore(entries);
        }

        public void Dispose()
        {
        }

        private bool isThis(string[] fields)
        {
            return fields[0] == Type.ToString() && fields[1] == Target;
        }

        private static List<string[]> readStore()
        {
            if (!File.Exists(storePath)) return new List<string[]>();
            return File.ReadAllLines(storePath)
                .Select(line => line.Split('\t').Select(Uri.UnescapeDataString).ToArray())
                .ToList();
        }

        private static bool writeStore(IEnumerable<string[]> entries)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(storePath));
                File.WriteAllLines(storePath, entries.Select(fields => string.Join("\t", fields.Select(Uri.EscapeDataString))));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
