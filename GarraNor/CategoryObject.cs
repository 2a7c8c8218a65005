namespace GarraNor
{
    /// <summary>
    /// A file category used as a filter. Built-in ones have the ids of the Category enum (0 to 4);
    /// the user's own categories have higher ids.
    /// </summary>
    public class CategoryObject
    {
        public CategoryObject(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }
    }
}
