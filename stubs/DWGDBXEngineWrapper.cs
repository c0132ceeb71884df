// Stand-in for the drawing engine (DWGDBXEngineWrapper). It is a plain stand-in, not a drawing
// engine: it reads a drawing saved as DXF text and lists its external references, the blocks whose
// flags (group 70) carry the external-reference bit (4).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DWGDBXEngineWrapper
{
    /// <summary>The error holder that a caller hands in.</summary>
    public class InterfaceException : Exception
    {
    }

    /// <summary>An external reference of a drawing.</summary>
    public class DependentFile
    {
        private readonly string m_sourcePath;

        private readonly ulong m_refId;

        public DependentFile(string sourcePath, ulong refId)
        {
            m_sourcePath = sourcePath;
            m_refId = refId;
        }

        /// <summary>The full path of the referenced file.</summary>
        public string GetSourcePath()
        {
            return m_sourcePath;
        }

        /// <summary>The block's handle.</summary>
        public ulong GetRefId()
        {
            return m_refId;
        }
    }

    public static class ACADUtility
    {
        private const int XrefFlag = 4;

        private static bool s_started;

        /// <summary>Starts the engine.</summary>
        public static void HostApp()
        {
            s_started = true;
        }

        /// <summary>Throws until the engine has been started.</summary>
        public static void CheckWorkingDataBase()
        {
            if (!s_started)
            {
                throw new InvalidOperationException("The drawing engine has not been started.");
            }
        }

        /// <summary>
        /// Reads the DXF drawing (group code and value lines in pairs) and returns one entry for
        /// each external-reference BLOCK: its group 1 path resolved against the drawing's folder,
        /// and its group 5 handle.
        /// </summary>
        public static DependentFile[] GetDependencies(string drawingPath, InterfaceException exp)
        {
            CheckWorkingDataBase();
            var drawingFolder = Path.GetDirectoryName(Path.GetFullPath(drawingPath));
            var lines = File.ReadAllLines(drawingPath);
            var result = new List<DependentFile>();
            bool inBlock = false;
            int flags = 0;
            string path = null;
            ulong handle = 0;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                var code = lines[i].Trim();
                var value = lines[i + 1].Trim();
                if (code == "0")
                {
                    // The block header ends at the next entity.
                    if (inBlock && (flags & XrefFlag) != 0 && path != null)
                    {
                        result.Add(new DependentFile(Path.GetFullPath(Path.Combine(drawingFolder, path)), handle));
                    }
                    inBlock = value == "BLOCK";
                    flags = 0;
                    path = null;
                    handle = 0;
                }
                else if (inBlock && code == "70")
                {
                    flags = int.Parse(value, CultureInfo.InvariantCulture);
                }
                else if (inBlock && code == "1")
                {
                    path = value;
                }
                else if (inBlock && code == "5")
                {
                    handle = ulong.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
            }
            return result.ToArray();
        }
    }
}
