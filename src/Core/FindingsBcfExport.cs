using Autodesk.Revit.DB;

namespace ScanToTopo.Core
{
    /// <summary>One anomaly, clash or duplicate group: its BCF topic, its row in the results window, its elements.</summary>
    public class Finding
    {
        public string Title = "";
        public string Description = "";
        public List<ElementId> ElementIds = new List<ElementId>();

        /// <summary>The cells of its row in the results window (a property, for WPF binding).</summary>
        public string[] Columns { get; set; } = new string[0];
    }

    /// <summary>
    /// The BCF export that Model Checker, the clash detector and the duplicate detector share: one
    /// topic per finding with its element ids, a snapshot and camera for the first few only.
    /// </summary>
    public static class FindingsBcfExport
    {
        /// <summary>Snapshots are taken for this many topics at most, to stay fast.</summary>
        public const int SnapshotCap = 10;

        /// <summary>Writes the BCF file and returns how many snapshots it holds.</summary>
        public static int Export(Document doc, IList<Finding> findings, string bcfPath)
        {
            string snapshotDir = Path.Combine(Path.GetTempPath(), "MelmeTra_BCF_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(snapshotDir);
            var topics = BuildTopics(doc, findings, snapshotDir);
            BcfIo.Write(bcfPath, doc.Title, topics);
            return topics.Count(t => t.SnapshotPath != null);
        }

        /// <summary>
        /// One open topic per finding, with a snapshot and camera (in snapshotDir) for the first
        /// SnapshotCap of them, taken in a temporary capture view.
        /// </summary>
        public static List<BcfTopic> BuildTopics(Document doc, IList<Finding> findings, string snapshotDir)
        {
            var topics = new List<BcfTopic>();

            // The capture view is temporary: rolling the transaction back removes it.
            using (var tx = new Transaction(doc, "Vignettes BCF"))
            {
                tx.Start();
                try
                {
                    var view = SnapshotCapture.CreateCaptureView(doc);
                    for (int i = 0; i < findings.Count; i++)
                    {
                        var f = findings[i];
                        var topic = new BcfTopic
                        {
                            Title = f.Title,
                            Description = f.Description,
                            RevitElementIds = f.ElementIds.Select(ElementIdCompat.ToLong).ToList(),
                        };
                        if (view != null && i < SnapshotCap)
                        {
                            topic.SnapshotPath = SnapshotCapture.CaptureSnapshot(doc, view, f.ElementIds, snapshotDir,
                                $"topic_{Guid.NewGuid():N}", out var camera);
                            topic.Camera = camera;
                        }
                        topics.Add(topic);
                    }
                }
                finally
                {
                    tx.RollBack();
                }
            }
            return topics;
        }
    }
}
