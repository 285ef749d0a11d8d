/*
 * Copies resources embedded in this assembly out to disk, or reads them directly. A resource can
 * be written as a file, loaded as an assembly from the copied file, or opened as a text reader
 * over its stream. Resources are found by matching the requested file name, without regard to
 * case, against the end of the manifest resource names collected once in the static constructor.
 * By default, files go to a temp subdirectory named from the machine type and this assembly's
 * version, and a file already at the target path is kept rather than overwritten.
 */
namespace Logging {
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;

/// <summary>
/// Manages static embedded resource.
/// </summary>
static class EmbeddedResourceManager {
    static IEnumerable<string> _knownResources;

    static string _tempDir;

    /// <summary>
    /// The machine type comes from the first module of the calling assembly. Different
    /// architectures or assembly versions therefore extract into separate directories.
    /// </summary>
    static EmbeddedResourceManager() {
        string version =
            Assembly.GetExecutingAssembly()
                .GetName().Version.ToString();

        System.Reflection.PortableExecutableKinds peKind; 
        ImageFileMachine machineType;
        Assembly.GetCallingAssembly().GetModules().First().GetPEKind(out peKind, out machineType);
        
        _tempDir =
            Path.Combine(
                Path.GetTempPath(),
                string.Format("Logging.{0}.{1}.dll", machineType, version)
                );

        _knownResources = new List<string>();
        _knownResources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
    } // cctor();

    /// <summary>
    /// Compares upper-cased names by suffix, so "x.dll" finds a manifest name such as
    /// "Logging.Resources.X.DLL". When several names match, the first in manifest order wins.
    /// Throws when none matches.
    /// </summary>
    static string _getResourceNameByFileName(string name) {
        if (name == null) {
            throw new ArgumentNullException("name == null!");
        }
        
        if (name == string.Empty) {
            throw new ArgumentException("name == String.Empty!");
        }
        
        var resources =
            _knownResources.Where(res_name => res_name.ToUpper().EndsWith(name.ToUpper()));

        if (resources.Count() == 0) {
            throw new InvalidOperationException(
                "Logging does not contain a resource for \"" + name + "\"."
            );
        } // if ;

        return resources.First();
    }

    /// <summary>
    /// Returns the full output path. It creates TempDir and the target directory if they are
    /// missing, then copies the resource in 4 KB chunks only when the target file does not exist
    /// yet.
    /// </summary>
    static string _extractResourceIntoDir(
        string resource_name, string path, 
        string target_file_name
    ) {
        if (target_file_name == null) {
            throw new ArgumentNullException("target_file_name == null!");
        }
        
        if (target_file_name == string.Empty) {
            throw new ArgumentException("target_file_name == String.Empty!");
        }

        string realResName = _getResourceNameByFileName(resource_name);

        string outPath = Path.Combine(path, target_file_name);

        Stream rsStream =
            Assembly.GetExecutingAssembly().GetManifestResourceStream(
                realResName);

        if (!Directory.Exists(_tempDir))
            Directory.CreateDirectory(_tempDir);
        
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        FileStream fs = null;
        try {
            int bytesRead = 0;
            byte[] buf = new byte[4096];
            // An existing file is reused as it is, even if its content differs from the resource.
            if (!File.Exists(outPath)) {
                fs = File.Create(outPath, 4096, FileOptions.None);
                do {
                    bytesRead = rsStream.Read(buf, 0, buf.Length);
                    if (bytesRead > 0) {
                        fs.Write(buf, 0, bytesRead);
                    }
                } while (bytesRead > 0); // do 
                fs.Flush();
                fs.Close();
            } // if; 
        }
        catch (Exception ex) {
            // A file this call created is removed and the error thrown. If the file exists despite
            // the error, for example written by another process at the same moment, the path is
            // returned anyway.
            if (fs != null) {
                try {
                    fs.Close();
                    File.Delete(outPath);
                } catch (Exception) {
                }
            }
            if (fs != null || !File.Exists(outPath)) {
                throw new InvalidOperationException(
                    "An error has occurred while saving resource \"" + outPath + "\". Refer to " +
                    "inner exception for more details.",
                    ex);
            }
        }

        return outPath;
    }

    public static string TempDir {
        get {
            return _tempDir;
        }
    }

    /// <summary>
    /// Extracts the resource.
    /// All extracted resource files will be stored in a separate
    /// directory in the default user temp directory.
    /// </summary>
    /// <param name="name">File name to extract.</param>
    public static void Extract(string name) {
        if (name == null) {
            throw new ArgumentNullException("name == null!");
        } // if;

        if (name == string.Empty) {
            throw new ArgumentException("name == String.Empty!");
        } // if;

        // Writes into TempDir under the same file name.
        _extractResourceIntoDir(name, TempDir, name);
    }


    public static void Extract(string name, string path) {
        if (name == null) {
            throw new ArgumentNullException("name == null!");
        } // if;

        if (name == string.Empty) {
            throw new ArgumentException("name == String.Empty!");
        } // if;

        _extractResourceIntoDir(name, path, name);
    } // Extract();

    /// <summary>
    /// Lets the resource name and the written file name differ.
    /// </summary>
    public static void Extract(string res_name, string path, string target_file_name) {
        _extractResourceIntoDir(res_name, path, target_file_name);
    }

    /// <summary>
    /// Extracts into TempDir under the same name, then loads the file. Extraction errors propagate
    /// unchanged; load errors are wrapped together with the file path.
    /// </summary>
    public static Assembly ExtractAssemblyFromResourcesAndLoad(
        string assembly_file_name
    ) {
        var resultingFileName =
            _extractResourceIntoDir(assembly_file_name, TempDir, assembly_file_name);

        try {
            return Assembly.LoadFrom(resultingFileName);
        } catch (Exception loadingError) {
            string msg =
                String.Format(
                    "Could not load an embedded .NET assembly. A file \"{0}\" was extracted from " +
                    "the resources. Refer to the inner exception for more details of the failure.",
                    resultingFileName
                );

            throw new InvalidOperationException(msg, loadingError);
        } // catch;
    } // ExtractAssemblyFromResourcesAndLoad;


    /// <summary>
    /// Reads the resource stream directly, without writing a file, and the caller must dispose the
    /// returned reader. A missing resource or a failure opening it is wrapped in
    /// InvalidOperationException.
    /// </summary>
    public static StreamReader ExtractStreamReaderFromResourcesAndLoad(
        string res_name    
    ) {
        try {
            return
                new StreamReader(Assembly.GetExecutingAssembly().
                    GetManifestResourceStream(_getResourceNameByFileName(res_name)));
        } catch (Exception error) {
            string msg =
                String.Format("Could not load an embedded resource: {0}", res_name);

            throw new InvalidOperationException(msg, error);
        } // catch;
    } // ExtractStreamReaderFromResourcesAndLoad();

} // class EmbeddedResourceManager;

} // namespace;
