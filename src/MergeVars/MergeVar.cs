/*
 * Ties a recipient to its own list of Var name and content pairs.
 */
using System.Collections.Generic;

namespace EasyEmailForMandrill.MergeVars
{
    public class MergeVar
    {
        public string Recipient { get; set; }

        public List<Var> Vars { get; set; }



        public MergeVar(string recipient, List<Var> vars)
        {
            this.Recipient = recipient;

            // Stores the passed list itself.
            Vars = vars;
        }
    }
}
