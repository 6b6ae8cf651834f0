/*
 * Names a template and holds its list of named content blocks.
 */
using System.Collections.Generic;

namespace EasyEmailForMandrill.MandrillTemplate
{
    public class Template
    {
        public string Name { get; set; }

        public List<TemplateContent> TemplateContents { get; set; }

        public Template(string name, List<TemplateContent> templateContents)
        {
            Name = name;
            // Keeps the caller's list itself, and null is accepted.
            TemplateContents = templateContents;
        }
    }
}
