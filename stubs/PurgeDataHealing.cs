// Stand-in for the host program's SDK (namespace PurgeDataHealing), the program that loads this
// plug-in through IExtHandler. It is a plain stand-in: the base handler's defaults find and match
// nothing, and FileUtil does its path mapping and vault look-ups for real against the stand-in vault.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.Connectivity.WebServices;
using Autodesk.Connectivity.WebServicesTools;

using PurgeDataHealing.DataModels;

using File = Autodesk.Connectivity.WebServices.File;

namespace PurgeDataHealing
{
    public interface IExtHandler
    {
        object GetCommandHandler(string command, string filename, string fileClass);

        object GetDefaultCommandHandler(string command);
    }

    /// <summary>The host's own handlers, used where an extension has none of its own.</summary>
    public class DefaultExtHandler : IExtHandler
    {
        public object GetCommandHandler(string command, string filename, string fileClass)
        {
            return null;
        }

        public object GetDefaultCommandHandler(string command)
        {
            return command == "checkreferences" ? new CheckReferenceExtHandlerBase() : null;
        }
    }

    /// <summary>The host's reference check; an extension overrides the steps it handles.</summary>
    public class CheckReferenceExtHandlerBase
    {
        protected string m_fileName;

        protected string m_parentFolder;

        protected string m_phisicalVaultRoot;

        /// <summary>The host sets the file name, its vault parent folder and the physical vault root.</summary>
        public void Initialize(string fileName, string parentFolder, string phisicalVaultRoot)
        {
            m_fileName = fileName;
            m_parentFolder = parentFolder;
            m_phisicalVaultRoot = phisicalVaultRoot;
        }

        public virtual bool GetWorkingFolder(out string downloadFolder)
        {
            downloadFolder = null;
            return false;
        }

        public virtual void Preprocess(File file, DocumentService docService)
        {
        }

        public virtual IList FindMissingReferences(FileAssocArray dependencyArray, DocumentService docService)
        {
            return new ArrayList();
        }

        public virtual Dictionary<string, List<ReferenceMatch>> MatchReferences(IList missingReferences, WebServiceManager svcManager)
        {
            return new Dictionary<string, List<ReferenceMatch>>();
        }

        public virtual void Postprocess()
        {
        }

        public virtual bool IsInventorDWG(string fullFileName)
        {
            return false;
        }

        public virtual string GetHandlerType()
        {
            return string.Empty;
        }
    }

    public static class FileUtil
    {
        /// <summary>Maps a vault folder ("$/A/B", or "$" for the root) to its full path under root.</summary>
        public static string GetPhysicalPath(string root, string vaultFolder)
        {
            var relative = vaultFolder.TrimStart('$').Trim('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.Combine(root, relative));
        }

        /// <summary>The vault folder ("$/A/B") that a file on disk under root sits in.</summary>
        public static string GetVaultPath(string root, string physicalFilePath)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(physicalFilePath));
            var relative = Path.GetRelativePath(root, folder);
            return relative == "." ? "$" : "$/" + relative.Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>Every stored version in the vault folder, or null where there is none.</summary>
        public static File[] GetFileVersionsByPath(DocumentService docService, string vaultFolder)
        {
            return NullIfEmpty(docService.FilePaths.Where(p => p.Path == vaultFolder).Select(p => p.File).ToArray());
        }

        /// <summary>For each name, in order, every stored version whose VerName it is, or null where there is none.</summary>
        public static FilePath[][] GetFilePathsByHistoricalNames(PropertyService propertyService, DocumentService docService, string[] fileNames)
        {
            return fileNames.Select(name => NullIfEmpty(docService.FilePaths.Where(p => p.File.VerName == name).ToArray())).ToArray();
        }

        private static T[] NullIfEmpty<T>(T[] items)
        {
            return items.Length == 0 ? null : items;
        }
    }
}

namespace PurgeDataHealing.DataModels
{
    /// <summary>A stored version proposed for a missing reference.</summary>
    public class ReferenceMatch
    {
        public FilePath FilePath { get; set; }
        public string ParentFileName { get; set; }
        public bool Default { get; set; }
        public string Source { get; set; }
        public string RedirectionId { get; set; }
    }
}
