namespace GarraNor
{
    /// <summary>
    /// One search hit in the search box: a SyncFile or a SyncFolder and the text shown for it.
    /// </summary>
    public class SearchObject
    {
        public SearchObject(object item, string text)
        {
            Item = item;
            Text = text;
        }

        public object Item { get; private set; }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
