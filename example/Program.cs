// Plays the host program's part in a reference check of one drawing:
//   dotnet run --project example -- <vault.json> <drawing.dxf> <physical vault root>
using System;
using System.IO;
using System.Text.Json;

using Autodesk.Connectivity.WebServices;
using Autodesk.Connectivity.WebServicesTools;
using DWGDBXEngineWrapper;
using ExtensionHandlerAutocad;
using PurgeDataHealing;

using File = Autodesk.Connectivity.WebServices.File;

// Runs one reference check of a drawing the way the host program does. It loads the vault's data
// for the drawing from JSON, gets the check handler through the extension's command dispatch, and
// sets it up with the file name, vault folder and physical vault root. The drawing is copied into
// the handler's working folder and the stored versions fill the document service. Preprocess,
// FindMissingReferences, MatchReferences and Postprocess then run in that order, and the missing
// paths and proposed matches are printed.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <vault.json> <drawing.dxf> <physical vault root>");
    return 2;
}

// System.Text.Json matches property names case-sensitively by default, so the JSON keys must be
// spelled as VaultData's properties are.
var vault = JsonSerializer.Deserialize<VaultData>(System.IO.File.ReadAllText(args[0]));
var fileName = Path.GetFileName(args[1]);

var handler = (CheckReferenceExtHandlerBase)new AutocadExtHandler().GetCommandHandler("checkreferences", fileName, "DWG");
handler.Initialize(fileName, vault.Folder, Path.GetFullPath(args[2]));
// A file the handler does not check gets no folder; that counts as success, hence exit code 0.
if (!handler.GetWorkingFolder(out var workingFolder))
{
    Console.WriteLine($"{fileName}: no working folder, nothing to check.");
    return 0;
}

// The host's download of the drawing
System.IO.File.Copy(args[1], Path.Combine(workingFolder, fileName), true);

var svcManager = new WebServiceManager();
svcManager.DocumentService.FilePaths.AddRange(vault.StoredVersions);

handler.Preprocess(vault.Drawing, svcManager.DocumentService);
var missing = handler.FindMissingReferences(new FileAssocArray { FileAssocs = vault.FileAssocs }, svcManager.DocumentService);
Console.WriteLine($"Missing references of {vault.Folder}/{fileName}: {missing.Count}");
foreach (DependentFile dependentFile in missing)
{
    Console.WriteLine($"  {dependentFile.GetSourcePath()}");
}

var matches = handler.MatchReferences(missing, svcManager);
handler.Postprocess();
foreach (var (name, proposed) in matches)
{
    Console.WriteLine($"{name}:{(proposed.Count == 0 ? " no match" : "")}");
    foreach (var match in proposed)
    {
        var file = match.FilePath.File;
        Console.WriteLine($"  {match.FilePath.Path}  {file.VerName} v{file.VerNum}  checked in {file.CkInDate:yyyy-MM-dd HH:mm}{(match.Default ? "  default" : "")}");
    }
}
return 0;

/// <summary>What the host gets from the vault for one drawing.</summary>
class VaultData
{
    public string Folder { get; set; }
    public File Drawing { get; set; }
    public FileAssoc[] FileAssocs { get; set; }
    public FilePath[] StoredVersions { get; set; }
}
