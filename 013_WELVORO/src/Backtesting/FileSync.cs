/*
 * Keeps two source files copied into an output folder beside a project file, and uses a stamp file
 * to record that the copy is complete. SyncReferencedFiles loads the project XML with DTDs
 * prohibited and a size cap. ReadReferencePaths rejects any project whose root, references and
 * hint paths depart from a narrow expected shape, and returns one hint path per managed name. A
 * stamp document is then built and compared with any stamp already on disk, and a differing stamp
 * stops the run. Targets are written through WriteFileAtomically and the stamp goes last, so a
 * missing stamp marks an unfinished run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Backtesting;

internal static partial class FileSync
{
    /// <summary>
    /// Order matters here: the i-th name picks the i-th hint path in ReadReferencePaths and pairs
    /// with the i-th target and source file in SyncReferencedFiles.
    /// </summary>
    private static readonly string[] ManagedFileNames;
    private static readonly System.Text.Encoding StampEncoding;

    private static string SyncReferencedFiles(string directory, string projectName, string firstSourcePath, string secondSourcePath)
    {
        ExtractState state = new ExtractState();
        string projectPath = Path.Combine(directory, projectName + Localization.Messages.ZO());
        string stampPath = projectPath + Localization.Messages.Zo();
        string outputDirectory = Path.Combine(directory, Localization.Messages.ZP());
        if (!File.Exists(projectPath))
        {
            throw new InvalidOperationException(Localization.Messages.ZQ());
        }

        state.aiio = Path.Combine(outputDirectory, Localization.Messages.Zp());
        // Every one of these paths, including the stamp and output folder, goes through A before
        // any of them is read or created.
        var checkedPaths = new string[5] { directory, projectPath, stampPath, outputDirectory, state.aiio };
        for (int i = 0; i < checkedPaths.Length; i++)
        {
            A(checkedPaths[i]);
        }

        using (XmlReader xmlReader = XmlReader.Create(projectPath, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = 4194304L
        }))
        {
            state.A = ReadReferencePaths(XDocument.Load(xmlReader), projectName);
        }

        // The existing stamp is compared as exact text, so any difference, even in whitespace,
        // counts as a mismatch.
        string stamp = new XDocument(new XElement((XName)Localization.Messages.Zq(), new XComment(Localization.Messages.ZR()), new XElement((XName)Localization.Messages.Zr(), ManagedFileNames.Select(state.aiip)))).ToString();
        bool stampExists = File.Exists(stampPath);
        if (stampExists && File.ReadAllText(stampPath) != stamp)
        {
            throw new InvalidOperationException(Localization.Messages.ZS());
        }

        string[] targetPaths = ManagedFileNames.Select(state.aiiq).ToArray();
        for (int i = 0; i < targetPaths.Length; i++)
        {
            A(targetPaths[i]);
        }

        // When the stamp matches and every target is present, the sync returns here without
        // reading or comparing any file contents.
        if (stampExists && targetPaths.All(File.Exists))
        {
            return projectPath;
        }

        Directory.CreateDirectory(state.aiio);
        // Both sources are read fully into memory, and target j receives sources[j], so there must
        // be no more targets than these two sources.
        byte[][] sources = (from path in new string[2] { firstSourcePath, secondSourcePath }
            select File.ReadAllBytes(path)).ToArray();
        for (int j = 0; j < targetPaths.Length; j++)
        {
            // Every existing target is checked before the first write, so a target whose bytes
            // differ from its source aborts the run before anything new is written.
            if (File.Exists(targetPaths[j]) && !System.MemoryExtensions.SequenceEqual<byte>(B(targetPaths[j]).AsSpan(), sources[j]))
            {
                throw a(targetPaths[j]);
            }
        }

        for (int k = 0; k < targetPaths.Length; k++)
        {
            WriteFileAtomically(targetPaths[k], sources[k]);
        }

        // The stamp is written only after all targets. If the run stops in between, no stamp
        // exists, and the next run repeats the copy, passing any targets whose bytes already
        // match.
        WriteFileAtomically(stampPath, StampEncoding.GetBytes(stamp));
        return projectPath;
    }

    /// <summary>
    /// A failed check throws the result of a(). On success the raw hint path values come back in
    /// ManagedFileNames order.
    /// </summary>
    private static string[] ReadReferencePaths(XDocument document, string projectName)
    {
        XElement root = document.Root;
        if (root?.Name != (XName)Localization.Messages.Zq())
        {
            throw a();
        }

        if ((string?)root.Attribute((XName)Localization.Messages.Zs()) != Localization.Messages.ZT())
        {
            throw a();
        }

        // The matched values must be exactly one item equal to projectName, so zero or several
        // matches both fail.
        if (!root.Elements((XName)Localization.Messages.Zt()).Elements((XName)Localization.Messages.ZU()).Select(XmlDelegateCache.A.aiif).SequenceEqual(new string[1] { projectName }))
        {
            throw a();
        }

        if (!root.Elements((XName)Localization.Messages.Zu()).Any(XmlDelegateCache.A.aiig))
        {
            throw a();
        }

        List<string> list = new List<string>();
        string[] names = ManagedFileNames;
        for (int i = 0; i < names.Length; i++)
        {
            ManifestFilter filter = new ManifestFilter();
            filter.A = names[i];
            if (root.Descendants().Where(XmlDelegateCache.A.aiih).SelectMany(XmlDelegateCache.A.aiii).Any(filter.aiit))
            {
                throw a();
            }

            List<XElement> matches = root.Descendants((XName)Localization.Messages.ZV()).Where(filter.aiiu).ToList();
            // A missing match and a duplicate match are both rejected, because the count must be
            // exactly one.
            if (matches.Count != 1)
            {
                throw a();
            }

            XElement reference = matches[0];
            XElement hintPath = reference.Element((XName)Localization.Messages.Zv());
            if (hintPath == null)
            {
                throw a();
            }

            if (reference.Parent?.Name != (XName)Localization.Messages.Zr())
            {
                throw a();
            }

            // This compares object identity, so a reference group nested anywhere below the root,
            // rather than directly under it, is rejected.
            if ((object)reference.Parent.Parent != (object)root)
            {
                throw a();
            }

            if (reference.Parent.HasAttributes)
            {
                throw a();
            }

            if (reference.Attributes().Count() != 1)
            {
                throw a();
            }

            if ((string?)reference.Attribute((XName)Localization.Messages.ZW()) != filter.A)
            {
                throw a();
            }

            // The child elements must be exactly these two names in this order, so extra or
            // reordered children fail.
            if (!reference.Elements().Select(XmlDelegateCache.A.aiik).SequenceEqual(new string[2] { Localization.Messages.Zv(), Localization.Messages.Zw() }))
            {
                throw a();
            }

            if (reference.Elements().Any(XmlDelegateCache.A.aiil))
            {
                throw a();
            }

            if ((string?)reference.Element((XName)Localization.Messages.Zw()) != Localization.Messages.Cz())
            {
                throw a();
            }

            // A hint path holding a quote, $, @, %, ; or a line break is rejected before it is
            // stored.
            if (hintPath.Value.IndexOfAny(new char[7] { '\'', '$', '@', '%', ';', '\r', '\n' }) >= 0)
            {
                throw a();
            }

            list.Add(hintPath.Value);
        }

        string[] normalized = list.Select(XmlDelegateCache.A.aiim).ToArray();
        // Both hint paths must normalize to the same value, so the checks below examine only the
        // first one.
        if (normalized[0] != normalized[1])
        {
            throw a();
        }

        // A normalized path that starts with '/' and ends with this suffix is accepted directly.
        // Any other path must satisfy A().IsMatch.
        if (normalized[0].StartsWith('/') && normalized[0].EndsWith(Localization.Messages.ZX(), StringComparison.Ordinal))
        {
            return list.ToArray();
        }

        if (!A().IsMatch(normalized[0]))
        {
            throw a();
        }

        return list.ToArray();
    }

    /// <summary>
    /// The content goes into a new, uniquely named temp file in the target's folder, which is then
    /// moved onto the target. If the move fails because the target now exists, that file is
    /// accepted only when its bytes equal content.
    /// </summary>
    private static void WriteFileAtomically(string path, byte[] content)
    {
        string directoryName = Path.GetDirectoryName(path);
        string tempPath = Path.Combine(directoryName, Localization.Messages.Zz() + Guid.NewGuid().ToString(Localization.Messages.CS()) + Localization.Messages.yV());
        try
        {
            // FileMode.CreateNew throws rather than overwrite if the temp name already exists.
            using (FileStream fileStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fileStream.Write(content);
            }

            try
            {
                // File.Move without the overwrite flag throws IOException when the target path
                // already exists.
                File.Move(tempPath, path);
                return;
            }
            catch (IOException) when (File.Exists(path))
            {
                A(path);
                if (!System.MemoryExtensions.SequenceEqual<byte>(B(path).AsSpan(), content))
                {
                    throw a(path);
                }
            }
        }
        finally
        {
            // After a successful move the temp path no longer exists, and File.Delete does not
            // throw for a missing file, so this only removes temp files left by failed attempts.
            File.Delete(tempPath);
        }
    }
}
