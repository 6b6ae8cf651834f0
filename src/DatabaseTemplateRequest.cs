/*
 * Describes where to find an email template in the database and loads it. Each constructor fixes a
 * request type, a SQL text and the three column names to read. GetTemplate then opens a connection
 * from the "EasyEmail" connection string, runs that text and copies the named columns into a
 * DatabaseTemplate. Normal requests look up a row by ID or Label in a table that defaults to
 * EasyEmail_EmailTemplates, while Custom requests run the caller's query as given.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace EasyEmailForMandrill
{
    public class DatabaseTemplateRequest
    {
		#region Properties 

		int _TemplateID;
		string _TemplateLabel;
		string _TemplateTableName;
		string _TemplateSQLQuery;
		string _HTMLMessageFieldName;
		string _PlainTextMessageFieldName;
		string _SubjectFieldName;

		public int TemplateID { get { return _TemplateID; } private set { _TemplateID = value; } }
		public string TemplateLabel { get { return _TemplateLabel; } private set { _TemplateLabel = value; } }

		public string TemplateTableName { get { return _TemplateTableName; } private set { _TemplateTableName = value; } }
		public string TemplateSQLQuery { get { return _TemplateSQLQuery; } private set { _TemplateSQLQuery = value; } }
		public string HTMLMessageFieldName { get { return _HTMLMessageFieldName; } private set { _HTMLMessageFieldName = value; } }
		public string PlainTextMessageFieldName { get { return _PlainTextMessageFieldName; } private set { _PlainTextMessageFieldName = value; } }
		public string SubjectFieldName { get { return _SubjectFieldName; } private set { _SubjectFieldName = value; } }



		/// <summary>
		/// Chooses the branch taken in GetTemplate. Only the constructors set it: Normal for the ID
		/// and label forms, Custom for the query form.
		/// </summary>
		Constants.DatabaseTemplateRequestType _DatabaseTemplateRequestType;
		private Constants.DatabaseTemplateRequestType DatabaseTemplateRequestType { get { return _DatabaseTemplateRequestType; } set { _DatabaseTemplateRequestType = value; } }

		#endregion

		public DatabaseTemplateRequest(int templateID)
		{
			DatabaseTemplateRequestType = Constants.DatabaseTemplateRequestType.Normal;
			TemplateID = templateID;
			TemplateTableName = "EasyEmail_EmailTemplates";
			HTMLMessageFieldName = "HTMLMessage";
			PlainTextMessageFieldName = "PlainTextMessage";
			SubjectFieldName = "Subject";
			// The int ID is written straight into the text, so ID 7 gives "select top 1 * from
			// EasyEmail_EmailTemplates (nolock) where ID = 7". The table name is spliced in the
			// same way.
			TemplateSQLQuery = string.Format("select top 1 * from {0} (nolock) where ID = {1}", TemplateTableName, templateID);
		}

		public DatabaseTemplateRequest(int templateID, string templateTableName)
		{
			DatabaseTemplateRequestType = Constants.DatabaseTemplateRequestType.Normal;
			TemplateID = templateID;
			TemplateTableName = templateTableName;
			HTMLMessageFieldName = "HTMLMessage";
			PlainTextMessageFieldName = "PlainTextMessage";
			SubjectFieldName = "Subject";
			TemplateSQLQuery = string.Format("select top 1 * from {0} (nolock) where ID = {1}", TemplateTableName, templateID);
		}

		public DatabaseTemplateRequest(string templateLabel)
		{
			DatabaseTemplateRequestType = Constants.DatabaseTemplateRequestType.Normal;
			TemplateLabel = templateLabel;
			TemplateTableName = "EasyEmail_EmailTemplates";
			HTMLMessageFieldName = "HTMLMessage";
			PlainTextMessageFieldName = "PlainTextMessage";
			SubjectFieldName = "Subject";
			// Label lookups keep @Label as a parameter, and GetTemplate binds its value from
			// TemplateLabel.
			TemplateSQLQuery = string.Format("select top 1 * from {0} (nolock) where Label = @Label", TemplateTableName);
		}

		public DatabaseTemplateRequest(string templateLabel, string templateTableName)
		{
			DatabaseTemplateRequestType = Constants.DatabaseTemplateRequestType.Normal;
			TemplateLabel = templateLabel;
			TemplateTableName = templateTableName;
			HTMLMessageFieldName = "HTMLMessage";
			PlainTextMessageFieldName = "PlainTextMessage";
			SubjectFieldName = "Subject";
			TemplateSQLQuery = string.Format("select top 1 * from {0} (nolock) where Label = @Label", TemplateTableName);
		}

		/// <summary>
		/// TemplateTableName stays null here, and TemplateID and TemplateLabel are never set. The
		/// three column-name arguments must match columns the query returns, or reading them
		/// throws.
		/// </summary>
		public DatabaseTemplateRequest(string customQuery, string htmlMessageFieldName, string plainTextMessageFieldName, string subjectFieldName)
		{
			DatabaseTemplateRequestType = Constants.DatabaseTemplateRequestType.Custom;
			TemplateSQLQuery = customQuery;
			HTMLMessageFieldName = htmlMessageFieldName;
			PlainTextMessageFieldName = plainTextMessageFieldName;
			SubjectFieldName = subjectFieldName;
		}

		internal DatabaseTemplate GetTemplate()
		{
			DatabaseTemplate dbTemplate = new DatabaseTemplate();

			if (DatabaseTemplateRequestType == Constants.DatabaseTemplateRequestType.Normal)
			{
				SqlConnection conn = null;
				try
				{

					string connStr = ConfigurationManager.ConnectionStrings["EasyEmail"].ConnectionString;
					conn = new SqlConnection(connStr);
					conn.Open();

					// This second string.Format leaves the already formatted text unchanged unless
					// braces remain in it, for instance from the table name, which would then be
					// read as format items.
					SqlCommand selectcmd = new SqlCommand(string.Format(TemplateSQLQuery, TemplateTableName), conn);
					// The parameter is added for ID queries too, although their text does not use
					// it. TemplateLabel is unset there, so ?? sends an empty string rather than
					// null.
					selectcmd.Parameters.AddWithValue("@Label", TemplateLabel ?? string.Empty);
					SqlDataReader reader = selectcmd.ExecuteReader();

					// With top 1 there is at most one row. When nothing matches, the returned
					// template keeps null Subject and message fields instead of failing.
					while (reader.Read())
					{
						dbTemplate.HTMLMessage = Convert.ToString(reader[HTMLMessageFieldName]);
						dbTemplate.PlainTextMessage = Convert.ToString(reader[PlainTextMessageFieldName]);
						dbTemplate.Subject = Convert.ToString(reader[SubjectFieldName]);
					}
				}
				catch (Exception ex)
				{
					if (conn != null)
					{
						conn.Dispose();
					}
					// Any failure, including a missing connection string, is rethrown as a plain
					// Exception that carries only the original message text.
					throw new Exception("There was a problem whilst getting the email template from the database. Message : " + ex.Message);
				}
				finally
				{
					if (conn != null)
					{
						conn.Close();
					}
				}
			}
			else if (DatabaseTemplateRequestType == Constants.DatabaseTemplateRequestType.Custom)
			{
				SqlConnection conn = null;
				try
				{

					string connStr = ConfigurationManager.ConnectionStrings["EasyEmail"].ConnectionString;
					conn = new SqlConnection(connStr);
					conn.Open();

					// A Custom query runs with no parameters and still goes through string.Format
					// with a null table name. Literal braces in it must therefore be doubled, and
					// any {0} becomes empty.
					SqlCommand selectcmd = new SqlCommand(string.Format(TemplateSQLQuery, TemplateTableName), conn);
					SqlDataReader reader = selectcmd.ExecuteReader();

					// A custom query may return several rows. Each pass overwrites the fields, so
					// the last row read is the one kept.
					while (reader.Read())
					{
						dbTemplate.HTMLMessage = Convert.ToString(reader[HTMLMessageFieldName]);
						dbTemplate.PlainTextMessage = Convert.ToString(reader[PlainTextMessageFieldName]);
						dbTemplate.Subject = Convert.ToString(reader[SubjectFieldName]);
					}
				}
				catch (Exception ex)
				{
					if (conn != null)
					{
						conn.Dispose();
					}
					throw new Exception("There was a problem whilst getting the email template from the database. Message : " + ex.Message);
				}
				finally
				{
					if (conn != null)
					{
						conn.Close();
					}
				}
			}

			return dbTemplate;
		}
    }
}
