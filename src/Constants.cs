/*
 * Holds the library's option enumerations and the format strings that each write one JSON field,
 * quoted or unquoted, with or without a trailing comma.
 */
namespace EasyEmailForMandrill
{
    public class Constants
    {
        public enum AttachmentType
        {
            Text,
            Image,
            PDF
        }

        public enum EmailPriority
        {
            Normal,
            Low,
            High
        }

        public enum TemplatePathType
        {
            FilePath,
            URI
        }

        /// <summary>
        /// For example, name to and value a give "to": "a", plus a space; the End form drops the
        /// comma for the last field, and the Boolean forms leave the value unquoted.
        /// </summary>
        internal const string fieldFormat = "\"{0}\": \"{1}\", ";
        internal const string fieldFormatEnd = "\"{0}\": \"{1}\" ";


        internal const string fieldFormatBoolean = "\"{0}\": {1}, ";
        internal const string fieldFormatBooleanEnd = "\"{0}\": {1} ";

        internal enum DatabaseTemplateRequestType
        {
            Normal,
            Custom
        }

        internal enum MandrillEmailType
        {
            Normal,
            Template
        }

    }
}
