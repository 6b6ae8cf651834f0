/*
 * One named block of content for a template, with both values set by the constructor.
 */
namespace EasyEmailForMandrill.MandrillTemplate
{
    public class TemplateContent
    {
        public string Name { get; set; }

        public string Content { get; set; }

        public TemplateContent(string name, string content)
        {
            Name = name;
            Content = content;
        }
    }
}
