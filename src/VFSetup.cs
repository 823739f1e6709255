using System;
using System.Collections;
using System.DirectoryServices;
using Microsoft.Win32;

namespace Dravarex.Pwx.Installers {
    internal class VFSetup {
        public VFSetup() {
        	
	        // syntax
		
	        // vfsetup -i|u /p:<path> /g:<application name>
	        //
	        // /t:<web site where to create the virtual folder> -- stays for web site number
	        // /n:<virtual folder to be created> -- name of the virtual folder
	        // /f:<relative name within the virtual folder>
	        // /a - enable anonymous access
	        // /b - enable directory browsing
	        // /w - read/write
	        // /r - read only
	        // /x - execute scripts & executables
	        // /s - execute scripts only
	        // /d - deletes vdir if existing
        }

        [STAThread]
        static int Main(string[] args) {

            DirectoryEntry vDir = null;
            PowerDirectory pd = new PowerDirectory();
		
            bool install = false;
            bool install_seen = false;
            bool enableAnonymousAccess = false;
            bool enableDirBrowsing = false;
            bool allowReadWrite =false;
            bool allowRead = false;
            bool allowScripts = false;
            bool allowExecutables = false;
            bool  deleteExisting = false; // deletes existing vdir
            string localPath = "";
            string vDirName = "";
            string webSiteNum = "1";
            string webGroupName = "generic";

            ArrayList folderAclList = new ArrayList(5);
		
            if (args.Length == 0) {
                DisplayHelp(); return 0;
            } else {
                if(args.Length == 1 && args[0] == "/?") {
                   DisplayHelp(); return 0;
                }
            }
            Console.WriteLine(String.Join(" ", args));

            foreach(string arg in args) {
                // Switches are matched on their first two characters only, so "/nfoo" counts as
                // "/n". Unknown switches, shorter ones among them, are ignored, and the last value
                // wins for repeated ones.
                switch((arg.Length < 2 ? arg : arg.Substring(0,2)).ToLower()) {
                    case "-i": // install
                        install = true;
                        install_seen = true;
                        break;
                    case "-u": // uninstall
                        install = false;
                        install_seen = true;
                        break;
                    case "/p": // <path>
                        // Everything after the first colon is kept, so "/p:c:\web" yields
                        // "c:\web".
                        localPath = arg.Substring(arg.IndexOf(":") + 1);
                        break;
                    case "/g": // <application name>
                        //get: application name
                        webGroupName = arg.Substring(arg.IndexOf(":") + 1);
                        break;
                    case "/t": // /t:<web site where to create the virtual folder>
                        webSiteNum = arg.Substring(arg.IndexOf(":") + 1); // get web site number
                        break;
                    case "/n": // /n:<virtual folder to be created> -- name of the virtual folder
                        vDirName = arg.Substring(arg.IndexOf(":") + 1); // get vdir. name
                        break;
                    case "/f": // /f:<relative name within the virtual folder>
                        folderAclList.Add(arg.Substring(arg.IndexOf(":") + 1));
                        break;
                    case "/a": // /a - enable anonymous access
                        enableAnonymousAccess = true;
                        break;
                    case "/b": // /b - enable directory browsing
                        enableDirBrowsing = true;
                        break;
                    case "/w": // /w - read/write
                        allowReadWrite = true;
                        break;
                    case "/r": // /r - read only
                        allowRead = true;
                        break;
                    case "/x": // /x - execute scripts & executables
                        allowExecutables = true;
                        break;
                    case "/s": // /s - execute scripts only
                        allowScripts = true;
                        break;
                    case "/d": // /d - deletes vdir if existing
                        deleteExisting = true;
                        break;
                }
            }

            // Install needs a path; exit code -5. Uninstall may run without one if /n names the
            // vdir.
            if (localPath == "" && install)
                return -5;
            // Normalises to backslashes and drops one trailing backslash so the name taken below
            // is the last folder, e.g. "c:/web/shop/" becomes "c:\web\shop" and the name "shop".
            localPath = localPath.Replace("/","\\");
            if (localPath.EndsWith("\\"))
                localPath = localPath.Substring(0, localPath.Length -1);
            if (vDirName == "")
                vDirName = localPath.Substring(localPath.LastIndexOf("\\") + 1);

            // check for overwriting redistributed policy in the registry
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\GALVINEX\VFSetup");
            if (rk != null) {
                // The value under the /g group name overrides the command line: "error" refuses
                // the group with exit code -6, otherwise the text before the first colon replaces
                // the /t site number.
                string webSiteNumSetting = rk.GetValue(webGroupName, "").ToString();
                if (webSiteNumSetting == "error") // does not write vdir. to this application group
                    return -6;
                else if (webSiteNumSetting != "") {
                    string[] webSiteNumSettings = webSiteNumSetting.Split(new char[]{':'});
                    webSiteNum = webSiteNumSettings[0]; // rewrites the web site number if not empty
                                                        // so that group policies can be effective.
                                                        // they override the custom web site specified
                                                        // from command line as /t
                }
                rk.Close();
            }
            
            
            if (install) {
		    
                // Neither block runs unless -i or -u was given, so only the policy checks above
                // execute and 0 is returned.
                if (install_seen) {
                    // /w maps to AccessWrite only; read access comes only from /r. Windows
                    // authentication is always on.
                    vDir = pd.CreateVDir(vDirName, localPath, allowRead, allowReadWrite, 
                        allowExecutables, allowScripts, true, enableAnonymousAccess, 
                        enableDirBrowsing, deleteExisting, webSiteNum);

                    if (vDir != null)
                        pd.CreateSubWebs(localPath, vDir);
			
                    if (folderAclList.Count > 0) {
                        string accountName = "";
                        bool isSid = false;
                        // IIS 6 grants the site's pool account; IIS 5 grants the local ASPNET
                        // account. Other versions grant nothing, silently.
                        switch (pd.GetIISVersion()) {
                            case 6:
                                accountName = pd.GetSiteAppPoolIdentity(webSiteNum, out isSid);
                                break;
                            case 5:
                                accountName = System.Environment.MachineName + @"\ASPNET";
                                isSid = false;
                                break;
                            default:
                                accountName = "";
                                break;
                        }
                        if (accountName != "") {
                            foreach (string f in folderAclList) {
                                string path = localPath;
                                // /f paths are relative to the physical root, with or without a
                                // leading backslash, e.g. "data" and "\data" both give
                                // "c:\web\shop\data".
                                if (!f.StartsWith(@"\"))
                                    path = path + @"\" + f;
                                else
                                    path = path + f;
                                // Always grants read/write, as the help text promises.
                                pd.SetDACL(path, accountName, isSid, false);
                            }
                        }
                    }
                }

            }
		
            if (!install) {

                if (install_seen) {
                    pd.DeleteVDir(vDirName, webSiteNum);
                    // remove the registry key, too
                    rk = Registry.LocalMachine.OpenSubKey(@"Software\GALVINEX\VFSetup", true);
                    if (rk != null) {
                        // Uninstall also clears this group's policy value, so a later install with
                        // the same /g name is no longer redirected or refused; a missing value is
                        // not an error.
                        rk.DeleteValue(webGroupName, false);
                        rk.Close();
                    }
                }
		
            }

            // The exit code is the last error code set; 0 means success, and later steps may
            // overwrite an earlier code.
            return pd.ErrorCode;

        }

        private static void DisplayHelp() {
            Console.WriteLine("Creates Virtual Folders hierarchy in IIS and sets up applications.");
            Console.WriteLine();
            Console.WriteLine(@"VFSETUP -i | -u /p:<local path> /g:<app name> [/?] [/t:<site number>] [/n:<folder name>]");
            Console.WriteLine(@"                *[/f:<folder name>] [/a] [/b] [/w] [/r] [/x] [/s] [/d]");
            Console.WriteLine();
            Console.WriteLine("   -i     creates the virtual folder and eventual subfolders");
            Console.WriteLine("   -u     deletes the virtual folder and eventual subfolders");
            Console.WriteLine(@"   /p     specifies the physical path of the virtual folder (e.g.: c:\temp)");
            Console.WriteLine(@"   /g     specifies name of the application which is calling this utility(e.g.: c:\temp)");
            Console.WriteLine("   /?     displays this help message");
            Console.WriteLine("   /t     specifies the web site where to create the virtual folder. If");
            Console.WriteLine("          not passed the virtual folder will be created in the default");
            Console.WriteLine("          web site");
            Console.WriteLine("   /n     the virtual folder name. If this parameter is not passed");
            Console.WriteLine("          the virtual folder will be named after the local path");
            Console.WriteLine("   /f     specifies a file or a folder that will be granted a read/write");
            Console.WriteLine("          DACL for the account under which the virtual folder is running.");
            Console.WriteLine(@"          The path is relative to the virtual folder root");
            Console.WriteLine("   /a     enables anonymous access for the virtual folder");
            Console.WriteLine("   /b     enables directory browsing for the virtual folder");
            Console.WriteLine("   /w     enables write access for the virtual folder");
            Console.WriteLine("   /r     enables read access for the virtual folder");
            Console.WriteLine("   /x     enables scripts and executables for the virtual folder");
            Console.WriteLine("   /s     enables scripts only for the virtual folder");
            Console.WriteLine("   /d     if a virtual folder with the same name already exists in IIS,");
            Console.WriteLine("          deletes it before creating the new one");
        }
    }
}
