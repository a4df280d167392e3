/*
 * Holds the metadata of one fix package parsed from JSON, together with the files it lists. Each
 * PackageFile derives its own fix ID from its URL. The package matches these IDs against its own
 * FixID to split index files into the single macro index, whose ID matches, and the micro indexes,
 * whose IDs don't. The macro index file name also sets the package flavor, which UpdatePackage
 * works out on first access and which is then cached.
 */
using System;
using Newtonsoft.Json.Linq;
using Evritra.Server.Honolulu.Common.Repository;
using System.IO;
using System.Linq;

namespace Evritra.Server.Honolulu.Common {
    [Serializable]
    public class FixPackage {
        private UpdatePackageFlavor _flavor = UpdatePackageFlavor.Unknown;

        private string _fixId;
        /// <summary>
        /// Lowercasing keeps FixID comparable with PackageFile.FixId, which is also lowercased; a
        /// null value stays null.
        /// </summary>
        public string FixID { get => _fixId; set => _fixId = value?.ToLower(); }
        public string Type { get; set; }
        public string ComponentID {get;set;}
        public string[] SupersedesFixIDs { get; set; }
        public string[] RequisitesFixIDs { get; set; }
        public PackageFile[] Files { get; set; }
        public string FixIdGroup {get;set;}
        public bool Latest { get; set; }

        public UpdatePackageFlavor Flavor {
            get {
                // Unknown also means "not worked out yet", so when no matching index file exists
                // the search runs again on every access.
                if (_flavor == UpdatePackageFlavor.Unknown) {
                    PackageFile indexFile = Files?.FirstOrDefault(f => f.IsIndexFile() && FixID.Equals(f.FixId));
                    if (indexFile != null) {
                        _flavor = UpdatePackage.DetermineUpdatePackageFlavorByMetafile(Path.GetFileName(indexFile.URL));
                    }
                }
                return _flavor;
            }
        }

        public PackageFile getMacroPackageIndexFile() {
            if (Files == null) {
                return null;
            }

            return Files.FirstOrDefault(x=>x.IsIndexFile()&&FixID.Equals(x.FixId));
        }
        public PackageFile[] getMicroPackageIndexFiles() {
            if (Files == null) {
                return null;
            }
            // Any index file whose derived ID differs from this package's FixID counts here,
            // including files whose names yield an empty ID.
            return Files.Where(x=>x.IsIndexFile()&&!FixID.Equals(x.FixId)).ToArray();
        }

        /// <summary>
        /// Every key is read without a presence check, so the JSON object is expected to supply all
        /// of them. Each file gets this new fix as its parent.
        /// </summary>
        public static FixPackage parseFromJObject(JObject joFix, bool latest = false) {
            FixPackage fix = new FixPackage{Latest = latest};
            fix.FixID = joFix["FixID"].ToString();
            fix.Type = joFix["Type"].ToString();
            fix.ComponentID = joFix["ComponentID"].ToString();
            fix.SupersedesFixIDs = joFix["SupersedesFixIDs"].ToObject<string[]>();
            fix.RequisitesFixIDs = joFix["RequisitesFixIDs"].ToObject<string[]>();
            fix.Files = (joFix["Files"] as JArray).Select(x => {
                JObject o = x as JObject;
                PackageFile file = new PackageFile(fix, o["Type"].ToString(), o["URL"].ToString());
                file.Description = o["Description"].ToString();
                file.FileHash = o["FileHash"].ToString();
                file.Size = o["Size"].ToObject<long>();
                return file;
            }).ToArray();
            return fix;
        }
    }

    [Serializable]
    public class PackageFile {
        private string _type;
        public string Type => _type;

        private string _url;
        public string URL => _url;

        private string _fixId;
        public string FixId { 
            get {
                if(_fixId == null) {
                    // Splits the URL's file name on underscores, dropping empty parts, and
                    // lowercases the first six parts joined again: "A_b_c_d_e_f_g.json" gives
                    // "a_b_c_d_e_f". With fewer than six parts the result is an empty string,
                    // which is cached because it is non-null.
                    string[] arr = Path.GetFileNameWithoutExtension(URL).Split(new char[]{'_'},StringSplitOptions.RemoveEmptyEntries);
                    _fixId = arr.Length < 6 ? string.Empty : string.Join("_",arr,0,6).ToLower();
                }
                return _fixId;
            }
        }


        public string Description {get;set;}
        public string FileHash {get;set;}
        public long Size {get;set;}

        private FixPackage _parent;
       
        public PackageFile(FixPackage parent,string type,string url){
            // Empty strings are rejected as well as nulls, all with the same exception.
            if(parent == null||string.IsNullOrEmpty(type)||string.IsNullOrEmpty(url)){
                throw new ArgumentNullException();
            }
            _parent = parent;
            _type = type;
            _url = url;
        }

        public bool IsPayloadFile() {
            return Type.Equals("Fix",StringComparison.OrdinalIgnoreCase);
        }

        public bool IsInstallFile(){
            // A plain "index.json" under InstallJSON is not counted as an install file, but any
            // InstallXML entry is.
            return Type.Equals("InstallXML",StringComparison.OrdinalIgnoreCase)||
            (Type.Equals("InstallJSON",StringComparison.OrdinalIgnoreCase)&&
                                            !Path.GetFileName(URL).Equals("index.json",StringComparison.OrdinalIgnoreCase));
        }
        
        public bool IsIndexFile() {
            // Narrows install files to those named "*_index.json" or "*.xml", so every install
            // file ending in .xml is an index file.
            return IsInstallFile() && 
               (Path.GetFileName(URL).EndsWith("_index.json",StringComparison.OrdinalIgnoreCase)||
               Path.GetFileName(URL).EndsWith(".xml",StringComparison.OrdinalIgnoreCase));
        }
    }
}
