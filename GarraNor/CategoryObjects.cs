/*
 * Shared instances of the five built-in categories. Their ids come from the Category enum, so they
 * match the ids that GetExtTypeAndCategory writes into a file's category list.
 */
namespace GarraNor
{
    /// <summary>
    /// The built-in categories, with the ids of the Category enum.
    /// </summary>
    public static class CategoryObjects
    {
        public static readonly CategoryObject Document = new CategoryObject((int)Category.Document, "Document");
        public static readonly CategoryObject Music = new CategoryObject((int)Category.Music, "Music");
        public static readonly CategoryObject Image = new CategoryObject((int)Category.Image, "Image");
        public static readonly CategoryObject Video = new CategoryObject((int)Category.Video, "Video");
        public static readonly CategoryObject Other = new CategoryObject((int)Category.Other, "Other");
    }
}
