// Stand-in for the Win32 Security library (Microsoft.Win32.Security), which no registry serves.
// Linux files carry no Windows DACL, so the DACL of a file or folder is kept as text in a file
// beside it, named after it with ".dacl" added: one allow entry a line, as
// "<account or SID>\t<access mask>\t<inherit flags>".
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32.Security {

    [Flags]
    public enum AccessType : uint {
        DELETE = 0x00010000,
        GENERIC_EXECUTE = 0x20000000,
        GENERIC_WRITE = 0x40000000,
        GENERIC_READ = 0x80000000
    }

    [Flags]
    public enum AceFlags : byte {
        OBJECT_INHERIT_ACE = 0x1,
        CONTAINER_INHERIT_ACE = 0x2
    }

    [Flags]
    public enum SECURITY_INFORMATION : uint {
        DACL_SECURITY_INFORMATION = 0x4
    }

    public class Sid {
        internal readonly string Name;

        // keeps the SID string or the account name as given
        public Sid(string name, bool isSid) {
            Name = name;
        }
    }

    public class AceAccessAllowed {
        internal readonly Sid Sid;
        internal readonly AccessType AccessType;
        internal readonly AceFlags Flags;

        public AceAccessAllowed(Sid sid, AccessType accessType, AceFlags flags) {
            Sid = sid;
            AccessType = accessType;
            Flags = flags;
        }
    }

    public class Dacl {
        internal readonly List<AceAccessAllowed> Aces = new List<AceAccessAllowed>();

        public void AddAce(AceAccessAllowed ace) {
            Aces.Add(ace);
        }
    }

    public class SecurityDescriptor {
        private Dacl dacl = new Dacl();

        public Dacl Dacl {
            get { return dacl; }
        }

        public void SetDacl(Dacl dacl) {
            this.dacl = dacl;
        }

        // reads the DACL kept beside the file; throws when the file or folder does not exist
        public static SecurityDescriptor GetFileSecurity(string path, SECURITY_INFORMATION info) {
            if (!File.Exists(path) && !Directory.Exists(path))
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            SecurityDescriptor sd = new SecurityDescriptor();
            if (File.Exists(path + ".dacl")) {
                foreach (string line in File.ReadAllLines(path + ".dacl")) {
                    string[] parts = line.Split('\t');
                    sd.dacl.AddAce(new AceAccessAllowed(new Sid(parts[0], false),
                        (AccessType)Enum.Parse(typeof(AccessType), parts[1]),
                        (AceFlags)Enum.Parse(typeof(AceFlags), parts[2])));
                }
            }
            return sd;
        }

        // writes the whole DACL back beside the file
        public void SetFileSecurity(string path, SECURITY_INFORMATION info) {
            List<string> lines = new List<string>();
            foreach (AceAccessAllowed ace in dacl.Aces)
                lines.Add(ace.Sid.Name + "\t" + ace.AccessType + "\t" + ace.Flags);
            File.WriteAllLines(path + ".dacl", lines.ToArray());
        }
    }
}
