using System.IO;

namespace C1.LiveLinq.DataStructures
{
    /// <summary>
    /// Writes a tree one node a line, each level one indent deeper than its parent.
    /// </summary>
    internal class TreeTextWriter : IndentedTextWriter
    {
        public TreeTextWriter(TextWriter writer)
            : base(writer)
        {
        }
    }
}
