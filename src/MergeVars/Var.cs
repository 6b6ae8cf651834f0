/*
 * One name and content pair, as held in a MergeVar's list.
 */
namespace EasyEmailForMandrill.MergeVars
{
    public class Var
    {
        public string Name { get; set; }

        public string Content { get; set; }

        public Var(string name, string content)
        {
            Name = name;
            Content = content;
        }
    }
}
