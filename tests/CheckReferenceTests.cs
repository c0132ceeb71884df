/*
 * Drives the extension's check handler as the host does, with a fresh temporary folder as the
 * physical vault root and an in-memory vault filled by Store. Start gets the handler by command
 * dispatch, initializes it for plan.dxf in $/Projects/A, writes the DXF built by Dxf into its
 * working folder and preprocesses it. The facts then call FindMissingReferences and
 * MatchReferences on that state. A drawing path such as ../../Xrefs/x.dxf resolves from
 * root/Projects/A to root/Xrefs/x.dxf, the path that Xref gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.Connectivity.WebServices;
using Autodesk.Connectivity.WebServicesTools;
using DWGDBXEngineWrapper;
using ExtensionHandlerAutocad;
using PurgeDataHealing;
using Xunit;

using File = Autodesk.Connectivity.WebServices.File;

public class CheckReferenceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so every fact gets its own root, which Dispose
    /// removes again.
    /// </summary>
    private readonly string m_root = Directory.CreateTempSubdirectory().FullName;

    private readonly WebServiceManager m_vault = new WebServiceManager();

    /// <summary>
    /// Its check-in time is the cut-off in MatchReferences: versions checked in at that time or
    /// later are expected to be left out.
    /// </summary>
    private readonly File m_drawing = new File { Name = "plan.dxf", VerName = "plan.dxf", CkInDate = new DateTime(2026, 6, 1) };

    public void Dispose() => Directory.Delete(m_root, true);

    /// <summary>A DXF drawing with one block per (handle, flags, path).</summary>
    private static string Dxf(params (string Handle, int Flags, string Path)[] blocks)
    {
        // Group codes and values alternate line by line: 5 is the hex handle, 70 the flags and 1
        // the path; only flags with bit 4 set mark an external reference.
        var body = blocks.Select(b => $"0\nBLOCK\n5\n{b.Handle}\n2\nB{b.Handle}\n70\n{b.Flags}\n1\n{b.Path}\n0\nENDBLK\n");
        return "0\nSECTION\n2\nBLOCKS\n" + string.Concat(body) + "0\nENDSEC\n0\nEOF\n";
    }

    /// <summary>Gets the handler as the host does, downloads the drawing into $/Projects/A and preprocesses it.</summary>
    private CheckReferenceExtHandlerBase Start(string dxf)
    {
        var handler = (CheckReferenceExtHandlerBase)new AutocadExtHandler().GetCommandHandler("checkreferences", "plan.dxf", "DWG");
        handler.Initialize("plan.dxf", "$/Projects/A", m_root);
        Assert.True(handler.GetWorkingFolder(out var folder));
        // The drawing must be in the working folder before Preprocess, just as Program copies it
        // there first.
        System.IO.File.WriteAllText(Path.Combine(folder, "plan.dxf"), dxf);
        handler.Preprocess(m_drawing, m_vault.DocumentService);
        return handler;
    }

    private void Store(string folder, long masterId, string name, int verNum, DateTime checkedIn)
    {
        var file = new File { MasterId = masterId, Name = name, VerName = name, VerNum = verNum, CkInDate = checkedIn };
        m_vault.DocumentService.FilePaths.Add(new FilePath { Path = folder, File = file });
    }

    private string Xref(string name) => Path.Combine(m_root, "Xrefs", name);

    [Fact]
    public void CommandDispatch()
    {
        var ext = new AutocadExtHandler();
        Assert.IsType<CheckReferenceExtHandler>(ext.GetCommandHandler("checkreferences", "plan.dwg", "DWG"));
        // Only the checkreferences command gets the extension's handler; the default handler is
        // the host's base class.
        Assert.Null(ext.GetCommandHandler("purge", "plan.dwg", "DWG"));
        Assert.IsType<CheckReferenceExtHandlerBase>(ext.GetDefaultCommandHandler("checkreferences"));
    }

    [Fact]
    public void WorkingFolder()
    {
        var handler = (CheckReferenceExtHandlerBase)new AutocadExtHandler().GetCommandHandler("checkreferences", "plan.dwg", "DWG");
        handler.Initialize("plan.dwg", "$/Projects/A", m_root);
        Assert.True(handler.GetWorkingFolder(out var folder));
        Assert.Equal(Path.Combine(m_root, "Projects", "A"), folder);
        Assert.True(Directory.Exists(folder));

        handler.Initialize("project.ipj", "$/Projects/A", m_root);
        // The test expects an .ipj file to get no working folder and a null folder.
        Assert.False(handler.GetWorkingFolder(out folder));
        Assert.Null(folder);

        handler.Initialize("plan.dwg", "$/Projects/A", null);
        // Assert.Throws checks the exact type, so a derived exception would fail here.
        Assert.Throws<Exception>(() => handler.GetWorkingFolder(out folder));
    }

    [Fact]
    public void FindMissingReferences()
    {
        // Block 5E has flags 2, without bit 4, so it is never reported; the other four are
        // external references.
        var handler = Start(Dxf(("1A", 4, "../../Xrefs/byid.dxf"), ("2B", 4, "../../Xrefs/bypath.dxf"),
            ("3C", 4, "../../Xrefs/byfolder.dxf"), ("4D", 4, "../../Xrefs/none.dxf"), ("5E", 2, "../../Xrefs/block.dxf")));
        Store("$/Xrefs", 3, "byfolder.dxf", 2, new DateTime(2026, 1, 1));
        Store("$/Xrefs", 4, "none.dxf", 1, new DateTime(2026, 1, 1));
        var assocs = new FileAssocArray
        {
            FileAssocs = new[]
            {
                // 0x1A as the decimal text the handler keeps
                new FileAssoc { RefId = "26", VaultPathChanged = true, CldFile = new File { Name = "old.dxf", VerName = "old.dxf" } },
                new FileAssoc { ExpectedVaultPath = "$/Xrefs", CldFile = new File { Name = "bypath.dxf", VerName = "bypath.dxf" } },
                new FileAssoc { RefId = "", VaultPathChanged = true, CldFile = new File { Name = "byfolder.dxf", VerName = "byfolder.dxf", VerNum = 2 } },
                // a version of none.dxf that the vault folder does not hold
                new FileAssoc { VaultPathChanged = true, CldFile = new File { Name = "none.dxf", VerName = "none.dxf", VerNum = 3 } },
            }
        };

        var missing = handler.FindMissingReferences(assocs, m_vault.DocumentService).Cast<DependentFile>();
        // Expected per association: byid matches handle 1A through RefId, bypath matches by
        // expected folder and name, and byfolder matches because $/Xrefs holds its version 2.
        // none.dxf stays missing, since $/Xrefs holds only version 1 and the association asks for
        // 3.
        Assert.Equal(new[] { Xref("none.dxf") }, missing.Select(d => d.GetSourcePath()));

        var all = handler.FindMissingReferences(new FileAssocArray(), m_vault.DocumentService).Cast<DependentFile>();
        // With no associations, every external reference is missing, listed in drawing order.
        Assert.Equal(new[] { "byid.dxf", "bypath.dxf", "byfolder.dxf", "none.dxf" }, all.Select(d => Path.GetFileName(d.GetSourcePath())));
    }

    [Fact]
    public void MatchReferences()
    {
        // a second grid.dxf in another folder must not empty the first one's list
        var handler = Start(Dxf(("2A", 4, "../../Xrefs/grid.dxf"), ("2B", 4, "../../Xrefs/late.dxf"), ("2C", 4, "../../Other/grid.dxf")));
        Store("$/Xrefs", 1, "grid.dxf", 1, new DateTime(2026, 1, 1));
        Store("$/Xrefs", 1, "grid.dxf", 2, new DateTime(2026, 3, 1));
        Store("$/Xrefs", 1, "grid.dxf", 3, new DateTime(2026, 7, 1));
        Store("$/Old", 2, "grid.dxf", 1, new DateTime(2026, 2, 1));
        // Checked in at exactly the drawing's time, so it is already too late; version 2 is later
        // still.
        Store("$/Xrefs", 3, "late.dxf", 1, m_drawing.CkInDate);
        Store("$/Xrefs", 3, "late.dxf", 2, new DateTime(2026, 9, 1));

        var missing = handler.FindMissingReferences(new FileAssocArray(), m_vault.DocumentService);
        var matches = handler.MatchReferences(missing, m_vault);
        handler.Postprocess();

        Assert.Empty(matches["late.dxf"]);
        var grid = matches["grid.dxf"];
        // Version 3 is checked in after the drawing, so $/Xrefs offers version 2 as the default;
        // the other master in $/Old follows without default.
        Assert.Equal(new[] { ("$/Xrefs", 2, true), ("$/Old", 1, false) }, grid.Select(m => (m.FilePath.Path, m.FilePath.File.VerNum, m.Default)));
        Assert.All(grid, m => Assert.Equal(("AUTOCAD", "42", "plan.dxf"), (m.Source, m.RedirectionId, m.ParentFileName)));
    }
}
