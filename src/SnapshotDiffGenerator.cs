using System;

namespace BusinessLayer.Snapshots
{
    public class SnapshotDiffGenerator
    {
        public SnapshotDiffGenerator(CompareSnapShotsInput input)
        {
        }

        public void GenerateDiffFile(ref string path, SnapshotUnpackResult unpackResult)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
