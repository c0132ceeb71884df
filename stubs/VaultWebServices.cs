// Stand-in for the vault server's client (Autodesk.Connectivity.WebServices and .WebServicesTools).
// It is a small working replacement: the vault is an in-memory list of stored file versions, each
// with the vault folder it sits in. Only the members that this project calls are here.
using System;
using System.Collections.Generic;

namespace Autodesk.Connectivity.WebServices
{
    /// <summary>One stored version of a file.</summary>
    public class File
    {
        public long MasterId { get; set; }
        public string Name { get; set; }
        public string VerName { get; set; }
        public int VerNum { get; set; }
        public DateTime CkInDate { get; set; }
    }

    /// <summary>A file version with the vault folder ("$/A/B") it sits in.</summary>
    public class FilePath
    {
        public string Path { get; set; }
        public File File { get; set; }
    }

    /// <summary>An association from a parent file to a child file.</summary>
    public class FileAssoc
    {
        public File CldFile { get; set; }
        public string RefId { get; set; }
        public bool VaultPathChanged { get; set; }
        public string ExpectedVaultPath { get; set; }
    }

    public class FileAssocArray
    {
        public FileAssoc[] FileAssocs { get; set; }
    }

    /// <summary>The stand-in vault: every stored file version, one entry each with its folder.</summary>
    public class DocumentService
    {
        public List<FilePath> FilePaths { get; } = new List<FilePath>();
    }

    /// <summary>Only handed on; nothing here calls into it.</summary>
    public class PropertyService
    {
    }
}

namespace Autodesk.Connectivity.WebServicesTools
{
    using Autodesk.Connectivity.WebServices;

    public class WebServiceManager
    {
        public DocumentService DocumentService { get; } = new DocumentService();
        public PropertyService PropertyService { get; } = new PropertyService();
    }
}
