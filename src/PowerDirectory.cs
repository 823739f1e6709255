using System;
using System.DirectoryServices;
using System.Security;
using System.IO; // for Directory.GetDirectories method
using System.Collections; // for ArrayList container
using Microsoft.Win32.Security;
using Microsoft.Win32;

namespace Dravarex.Pwx.Installers {

    internal class PowerDirectory {
        // error is used by all methods that deal with virtual directories
        // the class is 'passive' in terms of error handling
        // each caller must check error value and take action
        private int errorCode = 0;

        public PowerDirectory () {
        }

        public int ErrorCode {
            get {
	          return errorCode;
            }
        }

        // CreateVDir creates a virtual directory in IIS
        // if ok, returns the vdir, otherwise returns null
        //
        // important: after this function returns, error code must be
        // checked. Here codes are:
        // 0 if ok
        // -1 if delete of existing vdir required but failed
        // -2 if a vdir with the same name already exists
        // -3 if some other unknown error happened
        public DirectoryEntry CreateVDir(string vDirName, string localPath,
                                         bool allowRead, bool allowWrite, 
                                         bool allowExecute, bool allowScripts, 
                                         bool enableWinAuth, bool enableAnonymousAccess, 
                                         bool enableDirBrowsing, bool deleteExisting, 
                                         string webSiteNum) {
            DirectoryEntry vDir = null;
            DirectoryEntry newVDir = null;

            errorCode = 0;

            // open the parent node
            vDir = new DirectoryEntry("IIS://localhost/W3SVC/" + webSiteNum + "/Root");
            
            // enumerate child nodes
            foreach (DirectoryEntry obj in vDir.Children) {
                // The match ignores case, so an existing "App" blocks or is replaced by a new
                // "app"; the first match ends the loop.
                if (obj.Name.ToLower() == vDirName.ToLower()) {
                    // a vdir with the same name already exists
                    // if deleteExisting = true, delete it
                    // otherwise return NULL and the errorCode
                    // will be set as required
                    if (deleteExisting) {
                        try {
                            // try removing from the list
                            vDir.Invoke("Delete", new Object[] {obj.SchemaClassName, vDirName});
                            vDir.CommitChanges();
                        } catch (Exception) {
                            // close everything and return NULL
                            vDir.Close();
                            errorCode = -1;
                            return null;
                        }
                    } else {
                        // close everything and return NULL
                        vDir.Close();
                        errorCode = -2;
                        return null;
                    }
                    // if Delete succeeded, exit the foreach and create the vdir
                    break;
                }
            }
            
            // Reached only when no child matched or the delete succeeded; with deleteExisting and
            // no match, this simply creates.
            try {
                // create the virtual directory
                newVDir = vDir.Children.Add(vDirName, "IIsWebVirtualDir");
                // set authentication and access properties
                newVDir.Properties["AccessRead"][0] = allowRead;
                newVDir.Properties["AccessExecute"][0] = allowExecute;
                newVDir.Properties["AccessWrite"][0] = allowWrite;
                newVDir.Properties["AccessScript"][0] = allowScripts;
                newVDir.Properties["AuthNTLM"][0] = enableWinAuth;
                newVDir.Properties["AuthAnonymous"][0] = enableAnonymousAccess;
                // activate default document functionality
                // with "default.aspx" as the default document
                newVDir.Properties["EnableDefaultDoc"][0] = true;
                newVDir.Properties["DefaultDoc"][0] = "default.aspx";
                newVDir.Properties["EnableDirBrowsing"][0] = enableDirBrowsing;
                newVDir.Properties["Path"][0] = localPath;
                
                // set the virtual directory to be the startup directory of the application
                // but do this only if there is a BIN directory under the physical path
                if (Directory.Exists(localPath + @"\bin")) {
                    // AppCreate2 with 2 makes the folder an application root in a pooled process;
                    // without a bin folder it stays a plain virtual folder and inherits the parent
                    // application.
                    newVDir.Invoke("AppCreate2", 2);
                    newVDir.Properties["AppFriendlyName"][0] = vDirName;
                }
                
                // push changes to the directory
                newVDir.CommitChanges();
                
            } catch(Exception) {
                // Undoes a half-made entry so a failed run leaves no broken vdir; if Children.Add
                // itself threw, newVDir is still null, nothing is undone and errorCode stays 0.
                if (newVDir != null) {
                    vDir.Invoke("Delete", new Object[] {"IIsWebVirtualDir", vDirName});
                    vDir.CommitChanges();
                    
                    newVDir = null;
                    errorCode = -3;
                }
            }
            
            vDir.Close();
            // Null together with errorCode 0 can only come from a failed Add; callers must treat
            // null as failure either way.
            return newVDir;
        }

        // deletes an existing virtual directory from IIS
        public void DeleteVDir(string vDirName, string webSiteNum) {
            DirectoryEntry vDir = null;
            
            // open the parent node
            vDir = new DirectoryEntry("IIS://localhost/W3SVC/" + webSiteNum + "/Root");
            
            // enumerate child nodes searching for the one that we want to delete
            foreach (DirectoryEntry obj in vDir.Children) {
                // Same case-insensitive match as CreateVDir; a name that is not found leaves
                // errorCode unchanged, so removal of an absent vdir reports success.
                if (obj.Name.ToLower() == vDirName.ToLower()) {
                    // if found, delete it
                    try {
                        vDir.Invoke("Delete", new Object[] {obj.SchemaClassName, vDirName});
                        vDir.CommitChanges();
                    } catch (Exception) {
                        // close everything
                        vDir.Close();
                        // return error condition
                        errorCode = -1;
                    }
                    // Only the first match is removed.
                    break;
                }
            }
            vDir.Close();
        }

        // create the sub web applications
        public void CreateSubWebs(string localPath, DirectoryEntry vDir) {
            DirectoryEntry childVDir = null;
            
            try {
                // Recurses depth first: each subfolder becomes an IIsWebDirectory under its
                // parent's entry, mirroring the disk tree.
                foreach (string d in Directory.GetDirectories(localPath)) {
                    // get the distinct name of the folder, without its entire path
                    string folderName = Path.GetFileName(d);
                    // skip the BIN directory
                    if (folderName.ToLower() != "bin") {
                        childVDir = CreateWebDir(vDir, d, folderName);
                        if (childVDir == null) {
                            // -10 marks a failed child; the loop stops, but siblings already
                            // created and deeper levels stay in place. A folder that can't be
                            // listed, such as a missing path, gives -10 too.
                            errorCode = -10;
                            break;
                        }
                        // now take all this path's children
                        CreateSubWebs(d, childVDir);
                    }
                }
            } catch (Exception) {
                errorCode = -10;
            }
        }

        /// <summary>
        /// Returns one entry per IIsWebServer node; any failure while reading yields an empty array
        /// rather than a partial list.
        /// </summary>
        public WebSiteInfo[] EnumerateWebServers() {
            DirectoryEntry vDir = null;
            ArrayList vSite = new ArrayList();

            try {
                // open IIS root and enumerate WEB sites
                vDir = new DirectoryEntry("IIS://localhost/W3SVC");
                
                foreach (DirectoryEntry obj in vDir.Children) {
                    if (obj.SchemaClassName == "IIsWebServer") {
                        string siteNum = obj.Name;
                        string siteName = obj.Properties["ServerComment"].Value.ToString();
                        string siteBinding = obj.Properties["ServerBindings"][0].ToString();
                        // ServerBindings has the form "ip:port:host", e.g. ":80:" gives an empty
                        // IP (all addresses) and port "80"; a site with several bindings has one
                        // string each, and only the first is used.
                        string[] siteParsedBinding = siteBinding.Split(':');
                        vSite.Add(new WebSiteInfo(
                            siteNum, siteName, siteParsedBinding[0], siteParsedBinding[1]));
                    }
                }
            } catch (Exception) {
                vSite.Clear();
            }
            
            if (vDir != null)
                vDir.Dispose();
            
            return (WebSiteInfo[])vSite.ToArray(typeof(WebSiteInfo));
        }

        // determines the account running in one specific site
        public string GetSiteAppPoolIdentity(string webSiteNum, out bool isSid) {
            isSid = false;
            string accountName = "";
            DirectoryEntry siteDE = null;
            DirectoryEntry siteAppPoolDE = null;
            
            try {
                siteDE = new DirectoryEntry("IIS://localhost/W3SVC/" + webSiteNum + "/root");
                
                // extract from the main object the name of the app pool
                string siteAppPool = siteDE.Properties["AppPoolId"][0].ToString();
                
                // open the app pool to get the details for it
                siteAppPoolDE = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + siteAppPool);
                // Maps the pool identity type to an account: 0 LocalSystem, 1 LocalService and 2
                // NetworkService are given as well-known SIDs, 3 uses the configured user name.
                // Any other value leaves an empty name.
                switch (Int32.Parse(siteAppPoolDE.Properties["AppPoolIdentityType"][0].ToString())) {
                    case 0:
                        accountName = "S-1-5-18";
                        isSid = true;
                        break;
                    case 1:
                        accountName = "S-1-5-19";
                        isSid = true;
                        break;
                    case 2:
                        accountName = "S-1-5-20";
                        isSid = true;
                        break;
                    case 3:
                        accountName = siteAppPoolDE.Properties["WAMUserName"][0].ToString();
                        isSid = false;
                        break;
                }
            } catch {
                // An empty result means no account could be found; the caller then skips every ACL
                // change.
                accountName = ""; // return an empty string
            }
            
            if (siteDE != null)
                siteDE.Dispose();
            
            if (siteAppPoolDE != null)
                siteAppPoolDE.Dispose();
            
            return accountName;
        }

        // determine installed IIS version
        // returns major version of installed IIS or 0 if some error happened
        public int GetIISVersion() {
            RegistryKey rk = null;

            try {
                rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp");
                if (rk != null) {
                    // A missing MajorVersion value gives 0, the same as a missing key or an error.
                    int v = (int)rk.GetValue("MajorVersion", 0);
                    rk.Close();
                    rk = null;
                    return v;
                } else {
                    return 0;
                }
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Adds one allow entry, inherited by subfolders and files, to the existing DACL; entries
        /// already present are kept. Repeated runs add duplicate entries. readOnly still grants
        /// DELETE.
        /// </summary>
        public void SetDACL(string folderPath, string username, bool isSid, bool readOnly) {
            SecurityDescriptor sd = SecurityDescriptor.GetFileSecurity(
                folderPath, SECURITY_INFORMATION.DACL_SECURITY_INFORMATION);
            Dacl dacl = sd.Dacl;
            if (readOnly) {
                dacl.AddAce(new AceAccessAllowed(
                    new Sid(username, isSid),
                    AccessType.GENERIC_READ | AccessType.GENERIC_EXECUTE | AccessType.DELETE,
                    (AceFlags.CONTAINER_INHERIT_ACE | AceFlags.OBJECT_INHERIT_ACE)
                ));
            } else {
                dacl.AddAce(new AceAccessAllowed(
                    new Sid(username, isSid),
                    AccessType.GENERIC_READ | AccessType.GENERIC_WRITE | AccessType.GENERIC_EXECUTE | AccessType.DELETE, 
                    (AceFlags.CONTAINER_INHERIT_ACE | AceFlags.OBJECT_INHERIT_ACE)
                ));
            }
            sd.SetDacl(dacl);
            // Errors from reading or writing the descriptor are not caught here and reach the
            // caller.
            sd.SetFileSecurity(folderPath, SECURITY_INFORMATION.DACL_SECURITY_INFORMATION);
        }

        // creates child virtual directories requested by CreateSubWebs
        private DirectoryEntry CreateWebDir(DirectoryEntry parentVDir, string localPath, string webDirName) {
            DirectoryEntry webDir = null;

            // see comments in CreateVDir for the following code
            try {
                // create the web directory
                webDir = parentVDir.Children.Add(webDirName, "IIsWebDirectory");
                
                if (Directory.Exists(localPath + @"\bin")) {
                    // Same rule as CreateVDir: a folder with its own bin becomes a separate
                    // application.
                    webDir.Invoke("AppCreate2", 2);
                    webDir.Properties["AppFriendlyName"][0] = webDirName;
                }
                webDir.CommitChanges();
            } catch (Exception) {
                // Rolled back only if Add succeeded; otherwise null returns with errorCode
                // untouched, which still stops CreateSubWebs.
                if (webDir != null) {
                    parentVDir.Invoke("Delete", new Object[] {"IIsWebDirectory", webDirName});
                    parentVDir.CommitChanges();
                    
                    webDir = null;
                    errorCode = -3;
                }
            }
			
            return webDir;
        }


        // declare the site structure (for enumeration purpose)
        public struct WebSiteInfo {
            public string SiteNum;
            public string SiteName;
            public string SiteIPAddress;
            public string SitePort;
			
            public WebSiteInfo(string siteNum, string siteName, string siteIPAddress,
                               string sitePort
            ) {
                SiteNum = siteNum;
                SiteName = siteName;
                SiteIPAddress = siteIPAddress;
                SitePort = sitePort;
            }
        }

    }

}
