/*
 * A ScopeItem is a LeafItem that also holds an array of child leaves.
 */
namespace GalleRio.GUI
{
    public class LeafItem
    {
        public object Tag;
        public int ImageIndex { get; set; }
        public string Text { get; set; }
    }

    public class ScopeItem : LeafItem
    {
        public LeafItem[] Leaves { get; set; }
    }
}
