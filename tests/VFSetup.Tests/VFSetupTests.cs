/*
 * End-to-end tests that run VFSetup.exe under mono against per-test copies of the stubbed IIS
 * metabase, Mono registry and DACL files. The constructor copies the iis fixture folder into a
 * random temp root and builds a shop tree there. Run points the child process's registry and
 * metabase at that root and stores its standard output in Output. The tests then read back what
 * the stubs saved: metabase XML through Node, registry values.xml, or the .dacl files beside
 * folders. The last test calls PowerDirectory in process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Dravarex.Pwx.Installers.Tests {

    // Each test gets a fresh copy of stubs/iis and a tree shop/{bin, data/x, app2/bin}.
    public class VFSetupTests : IDisposable {
        /// <summary>
        /// A random folder name per test instance keeps tests from seeing each other's metabase,
        /// registry or DACL files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string metabase;
        private readonly string shop;
        /// <summary>
        /// Standard output of the last Run call; only the help test reads it.
        /// </summary>
        private string Output;
        /// <summary>
        /// XPath to site 1's root virtual directory, where installs land unless the group policy
        /// value picks another site.
        /// </summary>
        private const string Site1Root = "//IIsWebServer[@Name='1']/IIsWebVirtualDir[@Name='Root']";

        public VFSetupTests() {
            string iis = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iis");
            foreach (string f in Directory.GetFiles(iis, "*", SearchOption.AllDirectories)) {
                // Strips the fixture folder and its separator, so iis/MetaBase.xml is copied to
                // root/MetaBase.xml with subfolders kept.
                string to = Path.Combine(root, f.Substring(iis.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            metabase = Path.Combine(root, "MetaBase.xml");
            shop = Path.Combine(root, "web", "shop");
            // Creating data/x also creates data, and app2/bin creates app2, giving the folders the
            // install tests look for.
            foreach (string d in new[] {"bin", "data/x", "app2/bin"})
                Directory.CreateDirectory(Path.Combine(shop, d));
        }

        public void Dispose() {
            // The recursive delete also removes the .dacl files and the registry folder written
            // under root.
            Directory.Delete(root, true);
        }

        // starts VFSetup.exe as users do and returns its exit code as the shell sees it
        private int Run(params string[] args) {
            // Each argument is wrapped in quotes so a path with spaces stays one argument to mono.
            string line = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VFSetup.exe") + "\"";
            foreach (string arg in args)
                line += " \"" + arg + "\"";
            ProcessStartInfo psi = new ProcessStartInfo("mono", line);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // With MONO_IOMAP=all, Mono maps backslashes and letter case in paths, so
            // Windows-style arguments such as /f:\data\x reach real files.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono's Registry class keeps its keys under this folder, the same one SetValue
            // writes.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            psi.EnvironmentVariables["IIS_METABASE"] = metabase;
            using (Process p = Process.Start(psi)) {
                // Standard output is read to the end before waiting, so a child that fills the
                // pipe cannot block on an unread pipe.
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The exit code arrives as an unsigned byte, so a program exit of -5 is seen here
                // as 251.
                return p.ExitCode;
            }
        }

        private XmlElement Node(string xpath) {
            XmlDocument doc = new XmlDocument();
            doc.Load(metabase);
            return (XmlElement)doc.SelectSingleNode(xpath);
        }

        // writes one registry value under HKLM in Mono's registry file format
        private void SetValue(string key, string name, string type, string value) {
            string dir = Path.Combine(root, "registry", "LocalMachine", key);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>\n<value name=\"" + name
                + "\"\ntype=\"" + type + "\">" + value + "</value>\n</values>\n");
        }

        // site 2 has two bindings; the first one counts
        private void AddSite2() {
            File.WriteAllText(metabase, File.ReadAllText(metabase).Replace("<IIsApplicationPools",
                "<IIsWebServer Name=\"2\" ServerComment=\"Shop\" ServerBindings=\"127.0.0.1:8080:&#10;:8081:\">"
                + "<IIsWebVirtualDir Name=\"Root\" Path=\"/srv\" /></IIsWebServer><IIsApplicationPools"));
        }

        [Fact]
        public void HelpWithNoArgumentsOrQuestionMark() {
            Assert.Equal(0, Run());
            Assert.Contains("/t     specifies the web site", Output);
            Assert.Equal(0, Run("/?"));
            Assert.Contains("VFSETUP -i | -u /p:<local path>", Output);
        }

        [Fact]
        public void InstallWithoutPathExitsMinusFiveAndWritesNothing() {
            string before = File.ReadAllText(metabase);
            // 251 is -5 seen as a byte (256 - 5); an unchanged metabase shows that nothing was
            // committed.
            Assert.Equal(251, Run("-i", "/n:shop"));
            Assert.Equal(before, File.ReadAllText(metabase));
        }

        [Fact]
        public void InstallMirrorsTheTreeWithApplications() {
            Assert.Equal(0, Run("-i", "/p:" + shop, "/g:shop", "/r", "/s"));
            XmlElement vDir = Node(Site1Root + "/IIsWebVirtualDir[@Name='shop']");
            Assert.Equal("True", vDir.GetAttribute("AccessRead"));
            Assert.Equal("False", vDir.GetAttribute("AccessWrite"));
            Assert.Equal("False", vDir.GetAttribute("AccessExecute"));
            Assert.Equal("True", vDir.GetAttribute("AccessScript"));
            Assert.Equal("True", vDir.GetAttribute("AuthNTLM"));
            Assert.Equal("False", vDir.GetAttribute("AuthAnonymous"));
            Assert.Equal("default.aspx", vDir.GetAttribute("DefaultDoc"));
            // The virtual directory path is stored in Windows form, with forward slashes turned
            // into backslashes.
            Assert.Equal(shop.Replace("/", "\\"), vDir.GetAttribute("Path"));
            // AppRoot comes from the stub's AppCreate2, which joins the Name attributes from the
            // node up to the document element.
            Assert.Equal("/LM/W3SVC/1/Root/shop", vDir.GetAttribute("AppRoot"));
            Assert.Equal("shop", vDir.GetAttribute("AppFriendlyName"));
            Assert.NotNull(vDir.SelectSingleNode("IIsWebDirectory[@Name='data']/IIsWebDirectory[@Name='x']"));
            // data is mirrored as a plain directory, with no AppRoot of its own. app2, which has
            // its own bin folder, becomes an application. Folders named bin get no node at all.
            Assert.False(((XmlElement)vDir.SelectSingleNode("IIsWebDirectory[@Name='data']")).HasAttribute("AppRoot"));
            Assert.Equal("/LM/W3SVC/1/Root/shop/app2",
                ((XmlElement)vDir.SelectSingleNode("IIsWebDirectory[@Name='app2']")).GetAttribute("AppRoot"));
            Assert.Null(vDir.SelectSingleNode("*[@Name='bin']"));
        }

        [Fact]
        public void ExistingNameIsRefusedOrReplacedWithD() {
            Assert.Equal(0, Run("-i", "/p:" + shop, "/g:shop"));
            string before = File.ReadAllText(metabase);
            // 254 is -2 as a byte: without /d, a second install under an existing name is refused
            // and the metabase keeps every byte.
            Assert.Equal(254, Run("-i", "/p:" + shop, "/g:shop", "/w"));
            Assert.Equal(before, File.ReadAllText(metabase));

            // The stub matches names without regard to case, so SHOP with /d replaces shop. A
            // single child left under the root shows it was replaced, not added.
            Assert.Equal(0, Run("-i", "/p:" + shop, "/n:SHOP", "/g:shop", "/w", "/d"));
            XmlElement root1 = Node(Site1Root);
            Assert.Equal(1, root1.ChildNodes.Count);
            XmlElement vDir = (XmlElement)root1.FirstChild;
            Assert.Equal("SHOP", vDir.GetAttribute("Name"));
            Assert.Equal("True", vDir.GetAttribute("AccessWrite"));
        }

        [Fact]
        public void FoldersAreGrantedToTheSiteAccount() {
            Assert.Equal(0, Run("-i", "/p:" + shop, "/g:shop", "/f:data"));
            string ace = File.ReadAllText(Path.Combine(shop, "data.dacl"));
            // Each .dacl line starts with the account and a tab; here the account is the
            // well-known SID S-1-5-20.
            Assert.StartsWith("S-1-5-20\t", ace);
            Assert.Contains("GENERIC_READ", ace);
            Assert.Contains("GENERIC_WRITE", ace);

            // a pool with a configured identity grants its user
            File.WriteAllText(metabase, File.ReadAllText(metabase).Replace(
                "AppPoolIdentityType=\"2\"", "AppPoolIdentityType=\"3\" WAMUserName=\"SHOPUSER\""));
            // /d is needed because shop is already installed from the first run.
            Assert.Equal(0, Run("-i", "/p:" + shop, "/g:shop", "/d", "/f:\\data\\x"));
            Assert.StartsWith("SHOPUSER\t", File.ReadAllText(Path.Combine(shop, "data", "x.dacl")));

            // IIS 5 grants the machine's ASPNET account
            SetValue("software/microsoft/inetstp", "MajorVersion", "int", "5");
            Assert.Equal(0, Run("-i", "/p:" + shop, "/g:shop", "/d", "/f:app2"));
            Assert.StartsWith(Environment.MachineName + "\\ASPNET\t",
                File.ReadAllText(Path.Combine(shop, "app2.dacl")));
        }

        [Fact]
        public void UninstallRemovesTheFolderAndTheGroupValue() {
            SetValue("software/galvinex/vfsetup", "shop", "string", "1");
            Assert.Equal(0, Run("-i", "/p:" + shop, "/g:shop"));
            Assert.Equal(0, Run("-u", "/p:" + shop, "/g:shop"));
            // Uninstall removes the virtual directory, leaving site 1's root with no children.
            Assert.Equal(0, Node(Site1Root).ChildNodes.Count);
            Assert.DoesNotContain("shop", File.ReadAllText(
                Path.Combine(root, "registry", "LocalMachine", "software", "galvinex", "vfsetup", "values.xml")));
        }

        [Fact]
        public void GroupPolicyRefusesOrChoosesTheSite() {
            AddSite2();
            string before = File.ReadAllText(metabase);
            SetValue("software/galvinex/vfsetup", "shop", "string", "error");
            // 250 is -6 as a byte: the group value error refuses the install before anything is
            // written.
            Assert.Equal(250, Run("-i", "/p:" + shop, "/g:shop"));
            Assert.Equal(before, File.ReadAllText(metabase));

            SetValue("software/galvinex/vfsetup", "shop", "string", "2:x");
            // Site 2 is used even though /t:1 asks for site 1.
            Assert.Equal(0, Run("-i", "/p:" + shop, "/g:shop", "/t:1"));
            Assert.Null(Node(Site1Root + "/*[@Name='shop']"));
            Assert.NotNull(Node("//IIsWebServer[@Name='2']/IIsWebVirtualDir[@Name='Root']/*[@Name='shop']"));
        }

        [Fact]
        public void EnumerateWebServersListsEachSite() {
            AddSite2();
            // PowerDirectory runs in this process, so the stub reads IIS_METABASE from this
            // process's environment, not the one Run sets for the child.
            Environment.SetEnvironmentVariable("IIS_METABASE", metabase);
            PowerDirectory.WebSiteInfo[] sites = new PowerDirectory().EnumerateWebServers();
            Assert.Equal(2, sites.Length);
            Assert.Equal(new[] {"1", "Default Web Site", "", "80"},
                new[] {sites[0].SiteNum, sites[0].SiteName, sites[0].SiteIPAddress, sites[0].SitePort});
            Assert.Equal(new[] {"2", "Shop", "127.0.0.1", "8080"},
                new[] {sites[1].SiteNum, sites[1].SiteName, sites[1].SiteIPAddress, sites[1].SitePort});

            Environment.SetEnvironmentVariable("IIS_METABASE", Path.Combine(root, "none.xml"));
            // A metabase file that does not exist is expected to yield an empty list, not an
            // exception.
            Assert.Empty(new PowerDirectory().EnumerateWebServers());
        }
    }
}
