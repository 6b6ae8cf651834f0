/*
 * Holds one email template row as plain get/set properties. DatabaseTemplateRequest.GetTemplate
 * fills only Subject, HTMLMessage and PlainTextMessage, so ID, Label and Active keep their
 * defaults on a template loaded that way.
 */
using System.Data.SqlClient;

namespace EasyEmailForMandrill
{
    class DatabaseTemplate
    {
		#region Properties 

		int _ID;
		string _Label;
		string _Subject;
		string _HTMLMessage;
		string _PlainTextMessage;
		bool _Active;

		public int ID { get { return _ID; } set { _ID = value; } }
		public string Label { get { return _Label; } set { _Label = value; } }
		public string Subject { get { return _Subject; } set { _Subject = value; } }
		public string HTMLMessage { get { return _HTMLMessage; } set { _HTMLMessage = value; } }
		public string PlainTextMessage { get { return _PlainTextMessage; } set { _PlainTextMessage = value; } }
		public bool Active { get { return _Active; } set { _Active = value; } }

		#endregion
    }
}
