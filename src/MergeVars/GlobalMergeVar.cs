/*
 * A name and content pair, set by the constructor, with no recipient attached.
 */
namespace EasyEmailForMandrill.MergeVars
{
    public class GlobalMergeVar
    {
        public string Name { get; set; }

        public string Content { get; set; }

        public GlobalMergeVar(string name, string content)
        {
            Name = name;
            Content = content;
        }
    }
}
