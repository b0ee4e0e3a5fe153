/*
 * Writes and reads BCF 2.1 issue archives: a ZIP whose root holds bcf.version and one folder per
 * topic with markup.bcf, an optional viewpoint.bcfv and an optional snapshot.png. BcfTopic and
 * BcfCamera are the in-memory form. Write turns each topic into those entries through WriteEntry,
 * and Read walks the archive back into topics, using ParseD for camera numbers. Revit element ids
 * travel in a markup extension element in a private XML namespace, which Read looks up by the same
 * namespace. Topic GUIDs and dates are generated at write time and are not kept in BcfTopic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace ScanToTopo.Core
{
    public class BcfTopic
    {
        /// <summary>
        /// Written as the Title element, with null becoming empty text; Read falls back to "(sans
        /// titre)" only when the Title element is absent.
        /// </summary>
        public string Title;
        public string Description;
        public string SnapshotPath;       // chemin fichier PNG sur disque (optionnel)
        public BcfCamera Camera;          // optionnel
        /// <summary>
        /// Initialised so that Read can append parsed ids directly and Write can join it without a
        /// null check; an empty list is written as an empty RevitElementIds element.
        /// </summary>
        public List<long> RevitElementIds = new List<long>();
        /// <summary>
        /// Maps to TopicStatus "Closed" when true and "Open" otherwise; Read compares the status
        /// with "Closed" ignoring case.
        /// </summary>
        public bool IsResolved;
    }

    public class BcfCamera
    {
        /// <summary>
        /// Camera position, view direction and up vector, three components each; Write always emits
        /// them under OrthogonalCamera, while Read also accepts a PerspectiveCamera.
        /// </summary>
        public double ViewX, ViewY, ViewZ;
        public double DirX, DirY, DirZ;
        public double UpX, UpY, UpZ;
    }

    /// <summary>
    /// Lecture / écriture minimaliste de fichiers BCF 2.1 (.bcf).
    /// Format = ZIP contenant un dossier par topic avec markup.bcf (XML),
    /// viewpoint.bcfv (XML) et snapshot.png.
    /// 
    /// Suffit pour exporter les findings en format interopérable. La lecture
    /// est utilisée pour ré-importer des BCF produits par d'autres apps.
    /// </summary>
    public static class BcfIo
    {
        // Namespace d'extension pour stocker la liste d'ElementId Revit
        // (pas standard BCF)
        private const string ExtensionNamespace = "urn:melmetra";

        /// <summary>Écrit un BCF 2.1 avec une liste de topics, snapshots PNG inclus.</summary>
        public static void Write(string bcfPath, string revitDocumentTitle, List<BcfTopic> topics)
        {
            // ZipFile.Open in Create mode refuses an existing file, so any previous archive at
            // this path is removed first and fully replaced.
            if (File.Exists(bcfPath)) File.Delete(bcfPath);

            using (var archive = ZipFile.Open(bcfPath, ZipArchiveMode.Create))
            {
                // The version marker sits at the archive root, outside every topic folder.
                WriteEntry(archive, "bcf.version", new XDocument(
                    new XElement("Version",
                        new XAttribute("VersionId", "2.1"))));

                foreach (var t in topics)
                {
                    // Each call gives each topic a fresh GUID folder, so writing the same list
                    // twice yields different folder names; the same GUID becomes the Topic Guid
                    // attribute.
                    string topicGuid = Guid.NewGuid().ToString();
                    string topicDir = topicGuid + "/";

                    // Description goes into the inner Comment of the single Comment element, which
                    // is where Read looks for it; ids are joined with commas, e.g. [12, 345] gives
                    // "12,345", the form Read splits back.
                    var markup = new XDocument(
                        new XElement("Markup",
                            new XElement("Topic",
                                new XAttribute("Guid", topicGuid),
                                new XAttribute("TopicType", "Issue"),
                                new XAttribute("TopicStatus", t.IsResolved ? "Closed" : "Open"),
                                new XElement("Title", t.Title ?? ""),
                                new XElement("CreationDate", DateTime.UtcNow.ToString("o")),
                                new XElement("CreationAuthor", "MelmeTra")),
                            new XElement("Comment",
                                new XAttribute("Guid", Guid.NewGuid().ToString()),
                                new XElement("Date", DateTime.UtcNow.ToString("o")),
                                new XElement("Author", "MelmeTra"),
                                new XElement("Comment", t.Description ?? "")),
                            new XElement(XName.Get("Extension", ExtensionNamespace),
                                new XElement(XName.Get("RevitDocumentTitle", ExtensionNamespace), revitDocumentTitle ?? ""),
                                new XElement(XName.Get("RevitElementIds", ExtensionNamespace),
                                    string.Join(",", t.RevitElementIds)))));
                    // The markup entry is written first, and the optional viewpoint and snapshot
                    // share its topicDir prefix, which Read rebuilds from the markup entry name.
                    WriteEntry(archive, topicDir + "markup.bcf", markup);

                    // Without a camera no viewpoint.bcfv is written, and Read then leaves Camera
                    // null.
                    if (t.Camera != null)
                    {
                        // Doubles given as element content are formatted by LINQ to XML
                        // independently of the current culture, which matches the
                        // invariant-culture parsing in ParseD.
                        var visu = new XDocument(
                            new XElement("VisualizationInfo",
                                new XAttribute("Guid", Guid.NewGuid().ToString()),
                                new XElement("OrthogonalCamera",
                                    new XElement("CameraViewPoint",
                                        new XElement("X", t.Camera.ViewX),
                                        new XElement("Y", t.Camera.ViewY),
                                        new XElement("Z", t.Camera.ViewZ)),
                                    new XElement("CameraDirection",
                                        new XElement("X", t.Camera.DirX),
                                        new XElement("Y", t.Camera.DirY),
                                        new XElement("Z", t.Camera.DirZ)),
                                    new XElement("CameraUpVector",
                                        new XElement("X", t.Camera.UpX),
                                        new XElement("Y", t.Camera.UpY),
                                        new XElement("Z", t.Camera.UpZ)),
                                    // ViewToWorldScale : valeur fixe (BCF le veut >0).
                                    new XElement("ViewToWorldScale", 15))));
                        WriteEntry(archive, topicDir + "viewpoint.bcfv", visu);
                    }

                    // An unset or missing snapshot file is skipped silently; the topic is still
                    // written without it.
                    if (!string.IsNullOrEmpty(t.SnapshotPath) && File.Exists(t.SnapshotPath))
                    {
                        archive.CreateEntryFromFile(t.SnapshotPath, topicDir + "snapshot.png");
                    }
                }
            }
        }

        /// <summary>Lit un BCF (extrait le couple topics+métadonnées).</summary>
        public static List<BcfTopic> Read(string bcfPath, string extractDir)
        {
            var topics = new List<BcfTopic>();
            // The extraction folder is created up front, even when the archive holds no snapshots.
            Directory.CreateDirectory(extractDir);

            using (var archive = ZipFile.OpenRead(bcfPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Only markup entries define topics, and topics come back in archive entry
                    // order; every other entry is reached through the folder prefix derived next.
                    if (!entry.FullName.EndsWith("markup.bcf", StringComparison.OrdinalIgnoreCase)) continue;
                    // Strips the file name to get the folder prefix, e.g. "abc/markup.bcf" gives
                    // "abc/", and a markup at the archive root gives an empty prefix.
                    string topicDir = entry.FullName.Substring(0, entry.FullName.Length - "markup.bcf".Length);
                    XDocument markup;
                    // A markup that fails to load is not caught here, so its exception ends the
                    // whole Read.
                    using (var s = entry.Open()) markup = XDocument.Load(s);

                    var topicEl = markup.Root?.Element("Topic");
                    var t = new BcfTopic
                    {
                        Title = topicEl?.Element("Title")?.Value ?? "(sans titre)",
                        Description = markup.Root?.Element("Comment")?.Element("Comment")?.Value ?? "",
                        IsResolved = string.Equals(topicEl?.Attribute("TopicStatus")?.Value, "Closed", StringComparison.OrdinalIgnoreCase),
                    };
                    // ElementIds (si présents via notre extension)
                    var ext = markup.Root?.Element(XName.Get("Extension", ExtensionNamespace));
                    string idStr = ext?.Element(XName.Get("RevitElementIds", ExtensionNamespace))?.Value;
                    // A missing extension or an empty value leaves RevitElementIds empty.
                    if (!string.IsNullOrEmpty(idStr))
                    {
                        foreach (var s in idStr.Split(','))
                        {
                            // Pieces are trimmed and those that do not parse as long are dropped,
                            // e.g. "12, x,34" yields 12 and 34.
                            if (long.TryParse(s.Trim(), out long id)) t.RevitElementIds.Add(id);
                        }
                    }

                    // viewpoint
                    var visuEntry = archive.GetEntry(topicDir + "viewpoint.bcfv");
                    if (visuEntry != null)
                    {
                        // Any load or parse error in the viewpoint is swallowed, leaving Camera
                        // null while the topic is still returned.
                        try
                        {
                            XDocument visu;
                            using (var s = visuEntry.Open()) visu = XDocument.Load(s);
                            // Orthogonal is preferred and a perspective camera is read with the
                            // same three vectors; any other root leaves Camera null.
                            var camera = visu.Root?.Element("OrthogonalCamera") ?? visu.Root?.Element("PerspectiveCamera");
                            if (camera != null)
                            {
                                // Missing coordinate elements read as 0 through ParseD instead of
                                // failing.
                                t.Camera = new BcfCamera
                                {
                                    ViewX = ParseD(camera.Element("CameraViewPoint")?.Element("X")),
                                    ViewY = ParseD(camera.Element("CameraViewPoint")?.Element("Y")),
                                    ViewZ = ParseD(camera.Element("CameraViewPoint")?.Element("Z")),
                                    DirX = ParseD(camera.Element("CameraDirection")?.Element("X")),
                                    DirY = ParseD(camera.Element("CameraDirection")?.Element("Y")),
                                    DirZ = ParseD(camera.Element("CameraDirection")?.Element("Z")),
                                    UpX = ParseD(camera.Element("CameraUpVector")?.Element("X")),
                                    UpY = ParseD(camera.Element("CameraUpVector")?.Element("Y")),
                                    UpZ = ParseD(camera.Element("CameraUpVector")?.Element("Z")),
                                };
                            }
                        }
                        catch { }
                    }

                    // snapshot png : extraire sur disque pour usage downstream
                    var snap = archive.GetEntry(topicDir + "snapshot.png");
                    if (snap != null)
                    {
                        try
                        {
                            // Each snapshot gets a new GUID-based name, so images from topics with
                            // the same folder name stay apart in extractDir.
                            string outPng = Path.Combine(extractDir, Guid.NewGuid().ToString("N") + ".png");
                            snap.ExtractToFile(outPng, overwrite: true);
                            // SnapshotPath is set only after a successful extraction; a failure
                            // leaves it null.
                            t.SnapshotPath = outPng;
                        }
                        catch { }
                    }

                    topics.Add(t);
                }
            }
            return topics;
        }

        private static double ParseD(XElement el)
        {
            // A missing element gives 0.
            if (el == null) return 0;
            var s = el.Value;
            // NumberStyles.Any with the invariant culture accepts text such as "1.5" or " -2e3 "
            // whatever the machine locale; text that still fails gives 0.
            if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v))
                return v;
            return 0;
        }

        private static void WriteEntry(ZipArchive archive, string entryName, XDocument doc)
        {
            var entry = archive.CreateEntry(entryName);
            // The entry stream is closed before returning, because a ZIP in Create mode allows
            // only one entry open for writing at a time.
            using (var s = entry.Open()) doc.Save(s);
        }
    }
}
