/*
 * Finds which external references of an AutoCAD drawing have no matching Vault association, then
 * proposes Vault file versions to redirect them to. GetWorkingFolder must run first to set the
 * local drawing path. Preprocess must run before matching, because it stores the parent file
 * version whose check-in date and name the matcher reads. FindMissingReferences takes the
 * drawing's dependencies from the DWG engine and tries to pair each local path with an association
 * in three ways: by reference id, by expected vault path, then by a name-and-version search of the
 * path's vault folder. MatchReferences looks up the unresolved names in Vault and, through
 * MatchByCreateDate, picks for each master id the newest fitting version checked in before the
 * parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Autodesk.Connectivity.WebServices;
using Autodesk.Connectivity.WebServicesTools;

using PurgeDataHealing.DataModels;
using PurgeDataHealing;
using System.IO;
using System.Linq;

using File = Autodesk.Connectivity.WebServices.File;

namespace ExtensionHandlerAutocad
{
    public class CheckReferenceExtHandler : CheckReferenceExtHandlerBase
    {
        /// <summary>
        /// Set by GetWorkingFolder and read by FindMissingReferences; it stays null for a project
        /// file.
        /// </summary>
        string m_physicalDocPath = null;

        /// <summary>
        /// Stored by Preprocess. Its check-in date is the cutoff in MatchByCreateDate, and its name
        /// becomes each match's parent file name.
        /// </summary>
        File m_fileVersion = null;

        /// <summary>
        /// Returned by GetHandlerType and written into every ReferenceMatch this handler creates.
        /// </summary>
        const string SOURCE = "AUTOCAD";


        /// <summary>
        /// Maps the vault parent folder onto the physical vault root, creates the folder if it is
        /// missing, and returns it as the download folder.
        /// </summary>
        public override bool GetWorkingFolder(out string downloadFolder)
        {

            // No need to get folder for Vault data
            if (Path.GetExtension(m_fileName) == ".ipj")
            {
                downloadFolder = null;
                // The extension test is case-sensitive, so only an exact ".ipj" takes this branch,
                // and m_physicalDocPath stays null.
                return false;
            }
            
            // GetPhysicalPath needs the root, so a missing root stops the handler with an
            // exception before any folder is made.
            if(m_phisicalVaultRoot == null)
            {
                throw new Exception("Physical vault root must be set!");
            }

            var phisicalPath = FileUtil.GetPhysicalPath(m_phisicalVaultRoot, m_parentFolder);

            if(!Directory.Exists(phisicalPath))
            {
                Directory.CreateDirectory(phisicalPath);
            }

            downloadFolder = phisicalPath;

            // FindMissingReferences reads the drawing at this exact path.
            m_physicalDocPath = Path.Combine(phisicalPath, m_fileName);

            return true;
        }
        
        public override void Preprocess(Autodesk.Connectivity.WebServices.File file, DocumentService docService)
        {
            try
            {
                // Any exception from the working-database check falls back to ACADUtility.HostApp;
                // the file version is stored either way.
                DWGDBXEngineWrapper.ACADUtility.CheckWorkingDataBase();
            }
            catch
            {
                DWGDBXEngineWrapper.ACADUtility.HostApp();
            }
            m_fileVersion = file;
        }
        
        /// <summary>
        /// Every dependency starts unresolved. Each pass below can only mark a local path resolved,
        /// and whatever stays unresolved is returned as its DependentFile. When FileAssocs is null,
        /// all dependencies come back.
        /// </summary>
        public override System.Collections.IList FindMissingReferences(FileAssocArray dependencyArray, DocumentService docService)
        {
            DWGDBXEngineWrapper.InterfaceException exp = new DWGDBXEngineWrapper.InterfaceException();

            // Maps from physical full name to dependency file 
            var depFiles = DWGDBXEngineWrapper.ACADUtility.GetDependencies(m_physicalDocPath, exp);

            int xrefCount = depFiles.Length;

            // Holds the paths not yet resolved; the folder search at the end walks only what is
            // left here.
            HashSet<string> setCurrentFileClosure = new HashSet<string>();

            var mapPathInLocalDiskToResolvedFlag = new Dictionary<string, bool>(xrefCount);

            var mapRefIdToPathInLocalDisk = new Dictionary<string, string>(xrefCount);

            var mapPathInLocalDiskToDependentFile = new Dictionary<string, DWGDBXEngineWrapper.DependentFile>(xrefCount);

            // Entries are keyed by local path, so dependencies sharing a path collapse and only
            // the last DependentFile is kept. A repeated ref id keeps its last path.
            foreach (var oneDepFile in depFiles)
            {
                var pathInLocalDisk = oneDepFile.GetSourcePath();

                mapRefIdToPathInLocalDisk[oneDepFile.GetRefId().ToString()] = pathInLocalDisk;

                mapPathInLocalDiskToResolvedFlag[pathInLocalDisk] = false;

                mapPathInLocalDiskToDependentFile[pathInLocalDisk] = oneDepFile;

                setCurrentFileClosure.Add(pathInLocalDisk);
            }

            if (dependencyArray.FileAssocs != null)
            {
                // Multiple dependencies than placed in a same folder can have a same file name
                var setRefFileNameLookUp = new HashSet<string>();

                var mapRefFileNameToRef = new Dictionary<string, List<FileAssoc>>();

                foreach (var oneRef in dependencyArray.FileAssocs)
                {

                    var cldFile = oneRef.CldFile;

                    var refId = oneRef.RefId;

                    bool matchedRedirectionDependency = false;

                    // A non-empty RefId equal to a dependency's ref id resolves that dependency's
                    // path directly, whatever the vault paths say.
                    if (refId != null && refId != string.Empty)
                    {
                        // Try to match redirection
                        string sourcePathInLocalDisk = null;
                        mapRefIdToPathInLocalDisk.TryGetValue(refId, out sourcePathInLocalDisk);
                        if (sourcePathInLocalDisk != null)
                        {
                            // resolved!
                            mapPathInLocalDiskToResolvedFlag[sourcePathInLocalDisk] = true;
                            setCurrentFileClosure.Remove(sourcePathInLocalDisk);
                            matchedRedirectionDependency = true;
                        }
                    }

                    // Try to match with expected path (keep this code for compatability, refId can be empty if working with datastores)
                    if (!oneRef.VaultPathChanged)
                    {
                        // A RefId match does not skip this check, so one association can resolve a
                        // second local path here. The version name is tried before the current
                        // name, and a hit ends work on this association.
                        var expectedParentFolder = oneRef.ExpectedVaultPath;
                        var phisicalParentFolder = FileUtil.GetPhysicalPath(m_phisicalVaultRoot, expectedParentFolder);
                        string expectedLocalPath;


                        expectedLocalPath = Path.Combine(phisicalParentFolder, cldFile.VerName);
                        if (setCurrentFileClosure.Contains(expectedLocalPath))
                        {
                            // resolved!
                            mapPathInLocalDiskToResolvedFlag[expectedLocalPath] = true;
                            setCurrentFileClosure.Remove(expectedLocalPath);
                            matchedRedirectionDependency = true;
                            continue;
                        }

                        expectedLocalPath = Path.Combine(phisicalParentFolder, cldFile.Name);
                        if (setCurrentFileClosure.Contains(expectedLocalPath))
                        {
                            // resolved!
                            mapPathInLocalDiskToResolvedFlag[expectedLocalPath] = true;
                            setCurrentFileClosure.Remove(expectedLocalPath);
                            matchedRedirectionDependency = true;
                            continue;
                        }

                    }

                    // Add to list for secondary search
                    if (!matchedRedirectionDependency)
                    {
                        // Several associations can share a version name, so each key holds a list;
                        // the set repeats the keys for the lookup below.
                        var fileVerName = cldFile.VerName;
                        setRefFileNameLookUp.Add(fileVerName);
                        if (!mapRefFileNameToRef.ContainsKey(fileVerName))
                        {
                            mapRefFileNameToRef[fileVerName] = new List<FileAssoc>();
                        }
                        mapRefFileNameToRef[fileVerName].Add(oneRef);
                    }
                }

                // Try remaining local files by searching vault folder
                foreach (var fileNameInSourcePath in setCurrentFileClosure)
                {
                    // A leftover path counts as resolved when its vault folder holds a version
                    // whose name, version name and version number all equal those of an
                    // association queued under the same file name.
                    var fileName = Path.GetFileName(fileNameInSourcePath);
                    if (setRefFileNameLookUp.Contains(fileName))
                    {
                        // A null result from the folder lookup leaves the path unresolved.
                        var vaultFolder = FileUtil.GetVaultPath(m_phisicalVaultRoot, fileNameInSourcePath);
                        var vaultFileVersions = FileUtil.GetFileVersionsByPath(docService, vaultFolder);
                        if (vaultFileVersions != null)
                        {
                            foreach (var oneReference in mapRefFileNameToRef[fileName])
                            {
                                foreach (var oneRevision in vaultFileVersions)
                                {
                                    // resolved!
                                    if (oneRevision.VerName == oneReference.CldFile.VerName &&
                                        oneRevision.VerNum == oneReference.CldFile.VerNum &&
                                        oneRevision.Name == oneReference.CldFile.Name)
                                    {
                                        mapPathInLocalDiskToResolvedFlag[fileNameInSourcePath] = true;
                                    }
                                }
                            }
                        }
                    }
                }

            }

            var resultList = new System.Collections.ArrayList();

            foreach (var fileName in mapPathInLocalDiskToResolvedFlag.Keys)
            {
                if (!mapPathInLocalDiskToResolvedFlag[fileName])
                {
                    // unresolved, add to list;
                    resultList.Add(mapPathInLocalDiskToDependentFile[fileName]);
                }
            }

            return resultList;
        }

        /// <summary>
        /// Returns candidate matches keyed by file name only. A name with no Vault history still
        /// gets an empty list, and references sharing a name add to one list.
        /// </summary>
        public override Dictionary<string, List<ReferenceMatch>> MatchReferences(System.Collections.IList missingReferences, WebServiceManager svcManager)
        {
            var docService = svcManager.DocumentService;

            // prepare matcher parameters
            int len = missingReferences.Count;

            // These arrays run parallel to missingReferences, so index i means the same reference
            // everywhere below, and capturedList[i] is read as the paths found for fileNames[i].
            var fileNames = new string[len];

            var sourcePaths = new string[len];

            for (int i = 0; i < len; i++)
            {
                var sourcePath = (missingReferences[i] as DWGDBXEngineWrapper.DependentFile).GetSourcePath();
                var fileName = Path.GetFileName(sourcePath);
                fileNames[i] = fileName;

                var vaultPath = FileUtil.GetVaultPath(m_phisicalVaultRoot, sourcePath);
                sourcePaths[i] = vaultPath;
            }

            var capturedList = FileUtil.GetFilePathsByHistoricalNames(svcManager.PropertyService, docService, fileNames);

            var arrayMasterIds = new List<long>();

            var mapMasterIdToPath = new Dictionary<long, string>();

            var arrayMasterIdsPerFile = new List<long>[len];

            var masterIdInExpectedPath = new long[len];           

            var mapMasterIdToFileArray = new Dictionary<long, List<File>>();

            // A master id is registered only on its first sighting. Its first path is kept, and it
            // enters the per-reference list and the expected-path check only for the first
            // reference that returns it. Every sighting still adds its File to
            // mapMasterIdToFileArray.
            for (int i = 0; i < len; i++)
            {
                arrayMasterIdsPerFile[i] = new List<long>();
                // int.MinValue marks that no found path has been recorded as equal to this
                // reference's expected vault path.
                masterIdInExpectedPath[i] = int.MinValue;
                var filePaths = capturedList[i];
                if (filePaths != null)
                {
                    for (int j = 0; j < filePaths.Length; j++)
                    {
                        var masterId = filePaths[j].File.MasterId;

                        // create mapping
                        if (!mapMasterIdToFileArray.ContainsKey(masterId))
                        {
                            mapMasterIdToFileArray[masterId] = new List<File>();
                        }
                        
                        mapMasterIdToFileArray[masterId].Add(filePaths[j].File);

                        if (!mapMasterIdToPath.ContainsKey(masterId))
                        {
                            arrayMasterIds.Add(masterId);
                            mapMasterIdToPath[masterId] = filePaths[j].Path;
                            arrayMasterIdsPerFile[i].Add(masterId);
                            // Example: if the lookup for reference i returns master id 42 at
                            // exactly sourcePaths[i], then 42's match for this reference gets
                            // Default set to true.
                            if(sourcePaths[i] == filePaths[j].Path)
                            {
                                masterIdInExpectedPath[i] = masterId;
                            }
                        }
                    }
                }
            }           

            var result = new Dictionary<string, List<ReferenceMatch>>();

            for (int i = 0; i < len; i++)
            {
                var refInfo = missingReferences[i] as DWGDBXEngineWrapper.DependentFile;

                var listForCurrentFileName = new List<ReferenceMatch>();

                // Keyed by file name only, so a missing reference whose name was already seen adds
                // to that name's list.
                if (!result.TryAdd(fileNames[i], listForCurrentFileName))
                {
                    listForCurrentFileName = result[fileNames[i]];
                }

                // Each master id collected for this reference yields at most one match.
                foreach(var masterId in arrayMasterIdsPerFile[i])
                {
                    if (masterId == masterIdInExpectedPath[i])
                    {
                        MatchByCreateDate(mapMasterIdToPath, mapMasterIdToFileArray, listForCurrentFileName, masterId, refInfo.GetRefId(), true, fileNames[i]);
                    }
                    else
                    {
                        MatchByCreateDate(mapMasterIdToPath, mapMasterIdToFileArray, listForCurrentFileName, masterId, refInfo.GetRefId(), false, fileNames[i]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Among one master id's versions whose version name equals the historical name, picks the
        /// one checked in latest but strictly before the parent. Example: with the parent checked
        /// in on day 10 and versions on days 3, 7 and 12, the day-7 version wins; with only day 12,
        /// nothing is added.
        /// </summary>
        private void MatchByCreateDate(Dictionary<long, string> mapMasterIdToPath,
            Dictionary<long, List<File>> mapMasterIdToFileArray,
            List<ReferenceMatch> matches, long masterId, ulong refId,
            bool matchInExptectedPath, string fileHistoricalName)
        {

            var fileArray = mapMasterIdToFileArray[masterId];

            if (fileArray == null)
            {
                return;
            }

            // Running latest accepted date; starting far in the past lets the first earlier
            // version qualify.
            var dateVerHasHistoricalName = new DateTime(1900, 1, 1);

            ReferenceMatch candidateMatch = null;

            string timestampStringFormat = "yyyy-MM-dd HH:mm:ss";

            string allRelatedTimestamps = string.Empty;

            allRelatedTimestamps += string.Format("TP_{0}", m_fileVersion.CkInDate.ToString(timestampStringFormat));

            foreach (var fileVersion in fileArray)
            {
                if (fileVersion.VerName != fileHistoricalName)
                {
                    continue;
                }

                allRelatedTimestamps += string.Format("|TC{0}_{1}", fileVersion.VerNum, fileVersion.CkInDate.ToString(timestampStringFormat));

                // Comparisons are strict: a version checked in at the parent's exact time is
                // skipped, and on equal dates the first version in the list stays.
                if (fileVersion.CkInDate < m_fileVersion.CkInDate && fileVersion.CkInDate > dateVerHasHistoricalName)
                {
                    var path = new Autodesk.Connectivity.WebServices.FilePath();
                    path.Path = mapMasterIdToPath[masterId];
                    path.File = fileVersion;
                    candidateMatch = new ReferenceMatch();
                    candidateMatch.FilePath = path;
                    candidateMatch.ParentFileName = m_fileVersion.Name;
                    dateVerHasHistoricalName = fileVersion.CkInDate;
                }
            }

            if (candidateMatch != null)
            {
                // Default, source and ref id are set only on the final winner, with the
                // DependentFile's ref id carried as text.
                candidateMatch.Default = matchInExptectedPath;
                candidateMatch.Source = SOURCE;
                candidateMatch.RedirectionId = refId.ToString();
                matches.Add(candidateMatch);
            }
        }

        public override void Postprocess()
        {
            // Call base impl
            base.Postprocess();
        }
        
        public override bool IsInventorDWG(string fullFileName)
        {
            // Temporarily tell Vault Batch to not redirect Autocad
            // dwg->ipt; Ignore dependencies from Inventor dependencies
            return false;
        }
        
        public override string GetHandlerType()
        {
            return SOURCE;
        }
    }
}
