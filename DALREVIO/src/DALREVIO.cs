/*
 * Builds provider-specific SQL text: the constructor picks a database dialect and stores it in
 * m_provider, and every instance method switches on that field to return a function call, type
 * name, literal or catalog query for that dialect. The dialect comes from DataAccess.Provider; for
 * anything other than SQL Server or SQLite it comes from the ProviderDB app setting, and failing
 * that from a ProviderDB element in ConnectionString.xml. Static helpers quote strings, numbers
 * and LIKE patterns the same way for every provider. FileHelper is a separate set of static
 * directory listing and copying helpers with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using DAL;
using System.Xml;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.Data;
using System.Data.SqlClient;

namespace DALREVIO {

    public class DalreVioper
    {
        /// <summary>
        /// Members take implicit consecutive values from 0, so DB_SQL is 1, DB_ORACLE 5, DB_MYSQL
        /// 9, DB_SQL2005 15 and DB_SQLITE 18. The integer read from configuration or XML is cast
        /// straight to this type, so inserting or reordering members changes which number selects
        /// which dialect. A number with no member is not rejected and falls to each switch's
        /// default branch.
        /// </summary>
        public enum ProvidersEnum { DB_UNKNOWN_PROV  = 0  ,
                                    DB_SQL,
                                    DB_FOX,
                                    DB_ACCESS,
                                    DB_TEXT,
                                    DB_ORACLE,
                                    DB_EXCEL,
                                    DB_ODBC,
                                    DB_XML,
                                    DB_MYSQL , 
                                    DB_DB2,
                                    DB_CLIPPER,
                                    DB_SYBASE_ASA,
                                    DB_SYBASE_ASE,
                                    DB_INFORMIX,
                                    DB_SQL2005,
                                    DB_POSTGRESQL,
                                    DB_PERVASIVE,
                                    DB_SQLITE,
                                    DB_TOP};

        /// <summary>
        /// Read by every instance method. It is public and writable, so assigning it after
        /// construction changes all later output of this instance.
        /// </summary>
        public ProvidersEnum m_provider;

        public DalreVioper()
        {
            // Preset so that DB_SQL stands if the switch below assigns nothing else.
            m_provider = ProvidersEnum.DB_SQL;
            // A DataAccess is created here only to read its Provider.
            var provideraux = new DataAccess() ;
            switch (provideraux.Provider)  
            {
                case EnumProviders.SQLServer:
                    m_provider = ProvidersEnum.DB_SQL;
                    break;
                case EnumProviders.SQLite:
                    m_provider = ProvidersEnum.DB_SQLITE;
                    break;
                // For other providers, the ProviderDB app setting is parsed as the enum's integer,
                // e.g. "5" gives DB_ORACLE. A missing key makes AppSettings return null, and the
                // ToString call then throws. That exception, or a non-numeric value, is caught,
                // and the XML file is tried instead.
                default:
                    try
                    {
                        m_provider = (ProvidersEnum)int.Parse(ConfigurationManager.AppSettings["ProviderDB"].ToString());
                    }
                    catch (Exception) 
                    {
                        m_provider = GetProviderDBFromXML();
                    }
                    break;
            }
        }
        
		/// <summary>
		/// Opens ConnectionString.xml relative to the current working directory and scans every
		/// element. The last ProviderDB element wins, and with none the result stays DB_SQL. A
		/// missing file, bad XML or a non-numeric value ends in the catch, giving DB_UNKNOWN_PROV.
		/// </summary>
		private ProvidersEnum GetProviderDBFromXML()
		{	
        	try 
            {
                ProvidersEnum oProv = ProvidersEnum.DB_SQL;
				// The using statement's body is the while loop alone, so the reader is disposed
				// before oProv is returned.
				using (XmlTextReader reader = new XmlTextReader("ConnectionString.xml")) 
			
				while (reader.Read())  
				{
					// ReadString returns the element's text, e.g. "18", which Convert.ToInt16
					// turns into DB_SQLITE.
					if (reader.NodeType == XmlNodeType.Element && reader.Name == "ProviderDB")
                        oProv = (ProvidersEnum)Convert.ToInt16(reader.ReadString());
				}
				return oProv;
			}
			catch (Exception ) 
			{ 
				
			}
			return ProvidersEnum.DB_UNKNOWN_PROV;
		}

        public string ParameterChar()
        {	
            if(m_provider==ProvidersEnum.DB_ORACLE)
                return ":";

            return "@";
        }

		/// <summary>
		/// SQL expression that produces a new unique identifier on the server. Most results end in
		/// a space so they can be concatenated directly.
		/// </summary>
		public string guidFunction()
		{
    		switch(m_provider)
    		{
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
					return "NEWID() ";
					
				case ProvidersEnum.DB_ORACLE:
					return "sys_guid() ";
					
				case ProvidersEnum.DB_MYSQL:
					return "UUID() ";
					
                // Yields 32 hexadecimal characters as text rather than a binary GUID, and unlike
                // the other branches it has no trailing space.
                case ProvidersEnum.DB_SQLITE:
                    return "hex(randomblob(16))";

				// Every provider not listed above, such as DB_FOX, DB_DB2 or DB_POSTGRESQL, gets
				// the MySQL form.
				default:
					return "UUID() ";
        	}
		}

		/// <summary>
		/// Expression for the server's current date and time, e.g. "SYSDATE " for DB_ORACLE or
		/// "getdate() " for DB_SQL.
		/// </summary>
		public string SystemDateTimeFunction()
		{
    		switch(m_provider)
    		{
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
					return "getdate() ";
					
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_ORACLE:
					return "SYSDATE ";

				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_ODBC:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
					return "NOW() ";
					
				case ProvidersEnum.DB_DB2:
				case ProvidersEnum.DB_CLIPPER:
				case ProvidersEnum.DB_INFORMIX:
					return "CURRENT ";
					
				case ProvidersEnum.DB_FOX:
				case ProvidersEnum.DB_SQLITE:
					return "datetime() ";
					
				default:
					return "now() ";
				}
		}
		
		/// <summary>
		/// sdt is inserted verbatim, so it must already be a SQL expression such as a column name
		/// or a literal from getSqDateTimeFormat. Example: DB_SQL with "OrderDate" gives
		/// "datepart(year,OrderDate)". The Oracle-style branch returns text, not a number.
		/// </summary>
		public string yearFunction(string sdt)
		{
    		switch(m_provider)
    		{
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
					return  "datepart(year," + sdt + ")";
					
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_ORACLE:
					return "TO_CHAR(" + sdt + ",'YYYY') ";

				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_ODBC:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
					return "year(" + sdt + ") ";
									
				default:
					return "year(" + sdt + ")";
			}
		}

		/// <summary>
		/// Formats dt as this provider's date literal first, then wraps it with the string
		/// overload.
		/// </summary>
		public string yearFunction(DateTime dt)
		{
		    	return yearFunction(getSqDateTimeFormat(dt));
		}
		
        /// <summary>
        /// Same branch layout as yearFunction, extracting the day of the month; the Oracle-style
        /// branch returns two-digit text.
        /// </summary>
        public string dayFunction(string sdt)
        {
            switch (m_provider)
            {
                case ProvidersEnum.DB_SQL:
                case ProvidersEnum.DB_SYBASE_ASA:
                case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
                    return "datepart(day," + sdt + ")";

                case ProvidersEnum.DB_ACCESS:
                case ProvidersEnum.DB_TEXT:
                case ProvidersEnum.DB_ORACLE:
                    return "TO_CHAR(" + sdt + ",'dd') ";

                case ProvidersEnum.DB_EXCEL:
                case ProvidersEnum.DB_ODBC:
                case ProvidersEnum.DB_XML:
                case ProvidersEnum.DB_MYSQL:
                    return "day(" + sdt + ") ";

                default:
                    return "day(" + sdt + ")";
            }
        }
   
        public string dayFunction(DateTime dt)
        {
            return dayFunction (getSqDateTimeFormat (dt));
        }  

        /// <summary>
        /// Month number in the same branch layout; on Oracle 'MM' gives zero-padded text such as
        /// "03".
        /// </summary>
        public string monthFunction(string sdt)
		{
    		switch(m_provider)
    		{
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
					return  "datepart(month," + sdt + ")";
					
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_ORACLE:
					return "TO_CHAR(" + sdt + ",'MM') ";

				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_ODBC:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
					return "month(" + sdt + ") ";
					
				default:
					return "month(" + sdt + ")";
				}
		}
		
		public string monthFunction(DateTime dt)
		{
		    	return monthFunction (getSqDateTimeFormat (dt));
		}  
		
		/// <summary>
		/// Column clause for an auto-numbered key. Oracle gets an empty string, so the column
		/// definition carries no identity clause. Every other value, including unlisted ones, gets
		/// a seed of 1 and an increment of 1.
		/// </summary>
		public string identityFunction()
		{
    		switch(m_provider)
    		{			
				case ProvidersEnum.DB_ORACLE:
				    return "";
				    
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
				case ProvidersEnum.DB_DB2:
				case ProvidersEnum.DB_CLIPPER:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
				case ProvidersEnum.DB_INFORMIX:
                case ProvidersEnum.DB_SQL2005:
				case ProvidersEnum.DB_POSTGRESQL:
				case ProvidersEnum.DB_PERVASIVE:
                case ProvidersEnum.DB_SQLITE:
				default:
					return "IDENTITY(1,1)";
				}
		}
		
		/// <summary>
		/// Column type name for date-time values: DATE on Oracle, Datetime on all others.
		/// </summary>
		public string dateTimeType()
		{
    		switch(m_provider)
    		{			
				case ProvidersEnum.DB_ORACLE:
				    return "DATE";
				    
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
				case ProvidersEnum.DB_DB2:
				case ProvidersEnum.DB_CLIPPER:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
				case ProvidersEnum.DB_INFORMIX:
                case ProvidersEnum.DB_SQL2005:
				case ProvidersEnum.DB_POSTGRESQL:
				case ProvidersEnum.DB_PERVASIVE:
                case ProvidersEnum.DB_SQLITE:
				default:
					return "Datetime";
				}				
		}

		/// <summary>
		/// Binary column type. Oracle's BLOB matches the TO_BLOB literal built by
		/// getSqBynaryFormat.
		/// </summary>
		public string imageType()
		{
    		switch(m_provider)
    		{			
				case ProvidersEnum.DB_ORACLE:
				    return "BLOB ";
				    
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
				case ProvidersEnum.DB_DB2:
				case ProvidersEnum.DB_CLIPPER:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
				case ProvidersEnum.DB_INFORMIX:
                case ProvidersEnum.DB_SQL2005:
				case ProvidersEnum.DB_POSTGRESQL:
				case ProvidersEnum.DB_PERVASIVE:
                case ProvidersEnum.DB_SQLITE:
				default:
					return "Image";
				}				
		}		
		
		/// <summary>
		/// Text placed inside a varchar length, so a caller building varchar(...) gets
		/// varchar(4000) on Oracle and varchar(MAX) elsewhere.
		/// </summary>
		public string varchar_max_lenght()
		{
    		switch(m_provider)
    		{			
				case ProvidersEnum.DB_ORACLE:
				    return "4000";
				    
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
				case ProvidersEnum.DB_DB2:
				case ProvidersEnum.DB_CLIPPER:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
				case ProvidersEnum.DB_INFORMIX:
                case ProvidersEnum.DB_SQL2005:
				case ProvidersEnum.DB_POSTGRESQL:
				case ProvidersEnum.DB_PERVASIVE:
                case ProvidersEnum.DB_SQLITE:
				default:
					return "MAX";
				}				
		}

        /// <summary>
        /// Hour of sdt. HH24 makes the Oracle-style branch return 00 to 23 as text.
        /// </summary>
        public string hourFunction(string sdt)
        {
            switch (m_provider)
            {
                case ProvidersEnum.DB_SQL:
                case ProvidersEnum.DB_SYBASE_ASA:
                case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
                    return "datepart(hour," + sdt + ")";

                case ProvidersEnum.DB_ACCESS:
                case ProvidersEnum.DB_TEXT:
                case ProvidersEnum.DB_ORACLE:
                    return "TO_CHAR(" + sdt + ",'HH24') ";

                case ProvidersEnum.DB_EXCEL:
                case ProvidersEnum.DB_ODBC:
                case ProvidersEnum.DB_XML:
                case ProvidersEnum.DB_MYSQL:
                    return "hour(" + sdt + ") ";

                default:
                    return "hour(" + sdt + ")";
            }
        }

        /// <summary>
        /// Every provider receives the same expression; sdt appears three times in it, so it must
        /// be a repeatable expression.
        /// </summary>
        public string weekofMonth(string sdt)
        {
            switch (m_provider)
            {
                case ProvidersEnum.DB_SQL:
                case ProvidersEnum.DB_SYBASE_ASA:
                case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
                    // Trace: sdt on day 10 of a month gives dateadd(dd, -10, sdt), the last day of
                    // the previous month, and +1 moves that to day 1 of sdt's month. datediff(ww,
                    // ...) counts week boundaries between day 1 and sdt, and +1 makes the first
                    // week 1, so one boundary crossed gives week 2.
                    return "datediff(ww, dateadd( dd, day(" + sdt + ") * -1, " + sdt + ") + 1," + sdt + ") + 1";

                case ProvidersEnum.DB_FOX:
                case ProvidersEnum.DB_TEXT:
                case ProvidersEnum.DB_ORACLE:
                case ProvidersEnum.DB_EXCEL:
                case ProvidersEnum.DB_ODBC:
                case ProvidersEnum.DB_XML:
                case ProvidersEnum.DB_MYSQL:
                case ProvidersEnum.DB_DB2:
                case ProvidersEnum.DB_CLIPPER:
                case ProvidersEnum.DB_INFORMIX:
                case ProvidersEnum.DB_POSTGRESQL:
                default:
                    return "datediff(ww, dateadd( dd, day(" + sdt + ") * -1, " + sdt + ") + 1," + sdt + ") + 1";
            }
        }

		/// <summary>
		/// Formats dt as this provider's literal, then extracts its hour.
		/// </summary>
		public string hourFunction(DateTime dt)
		{
		    	return hourFunction (getSqDateTimeFormat (dt));
		}

		/// <summary>
		/// Year of the server's current date, with the same provider groups as the string overload.
		/// </summary>
		public string yearFunction()
		{
    		switch(m_provider)
    		{
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
					return  "datepart(year,getdate())";
					
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_ORACLE:
					return "TO_CHAR(SYSDATE,'YYYY') ";

				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_ODBC:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
					return "year(NOW()) ";
									
				default:
					return "year(NOW())";
			}
		}

		/// <summary>
		/// Day of week of the server's current date. The numbering differs by dialect: SQL Server
		/// follows DATEFIRST, Oracle's 'D' follows the session territory, and MySQL's WEEKDAY
		/// counts Monday as 0.
		/// </summary>
		public string WeekDayFunction()
		{
    		switch(m_provider)
    		{
				case ProvidersEnum.DB_SQL:
                case ProvidersEnum.DB_SYBASE_ASA:
                case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
					return  "datepart(weekday,getdate())";
					
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_ORACLE:
					return "TO_CHAR(SYSDATE,'D') ";

				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_ODBC:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_MYSQL:
					return "WEEKDAY(NOW()) ";
									
				default:
					return "WEEKDAY(NOW())";

			}
		}
		/// <summary>
		/// No integer check is made here; a value that getSqlNumericFormat accepts, such as 3.5,
		/// comes out unchanged as "3.5".
		/// </summary>
		public static string getSqlIntegerFormat(object value)
		{
			return getSqlNumericFormat (value);
		}
        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted literal, e.g. O'Neil
        /// becomes O''Neil. A null value throws, so callers test for null first.
        /// </summary>
        public static string replaceSqlStringQuote(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Deletes quotes rather than escaping them, e.g. O'Neil becomes ONeil.
        /// </summary>
        public static string removeSqlStringQuote(string value)
        {
            return value.Replace("'", "");
        }

        /// <summary>
        /// Both null and "" become the unquoted keyword NULL. Whitespace is not blank here, so " "
        /// still becomes "' '".
        /// </summary>
        public static string getSqlStringNullableBlankFormat(string value)
        {
            if (value == null || value.Length == 0)
            {
                return "NULL";
            }
            else
            {
                return getSqlStringFormat(value);
            }
        }

        public static string getSqlStringFormat(string value)
        {
            if (value == null)
            {
                return "NULL";
            }
            else
            {
                // Only quotes are doubled, so O'Neil\x becomes 'O''Neil\x': standard SQL reads a
                // backslash as itself. MySQL's backslash escape is in getSqlStringUnicodeFormat.
                return "'" + replaceSqlStringQuote(value) + "'";
            }
        }

        /// <summary>
        /// Always adds the N prefix whatever m_provider holds, unlike the instance method
        /// getSqlStringUnicodeFormat.
        /// </summary>
        public static string getSqlUnicodeStringFormat(string value)
        {
            if (value == null)
            {
                return "NULL";
            }
            else
            {
                return "N'" + replaceSqlStringQuote(value) + "'";
            }
        }

        /// <summary>
        /// Trimming runs after quote doubling and only strips outer whitespace, so "  ab " becomes
        /// 'ab'.
        /// </summary>
        public static string getSqlStringTrimFormat(string value)
        {
            if (value == null)
            {
                return "NULL";
            }
            else
            { return "'" + replaceSqlStringQuote(value).Trim() + "'"; }
        }

        /// <summary>
        /// Null gives an empty literal rather than NULL, so a LIKE against it matches only empty
        /// strings. Any % or _ inside value stays a wildcard.
        /// </summary>
        public static string getSqlFullLikeFormat(string value)
        {
            if (value == null)
            {
                return "''";
            }
            else
            { return "'%" + replaceSqlStringQuote(value) + "%'"; }
        }

        /// <summary>
        /// Each space becomes a wildcard so the words match with anything between them. Replace("
        /// ", " ") runs only once, so "a   b" (three spaces) becomes "a  b" and then '%a%%b%'. A
        /// doubled % matches the same rows as a single one.
        /// </summary>
        public static string getSqlFullExtendedLikeFormat(string value)
        {
            if (value == null)
            {
                return "''";
            }
            else
            { return "'%" + replaceSqlStringQuote(value.Trim().Replace("  ", " ").Replace(" ", "%")) + "%'"; }
        }

        /// <summary>
        /// Field is inserted verbatim, e.g. ("Name", "red car") gives Name Like '%red%car%'.
        /// </summary>
        public static string getSqlFullExtendedLikeFormatField(string Field, string value)
        {
            return Field + " Like " + getSqlFullExtendedLikeFormat(value);
        }

        /// <summary>
        /// Same as above without the space handling, e.g. ("Name", "red car") gives Name Like '%red
        /// car%'.
        /// </summary>
        public static string getSqlFullLikeField(string Field, string value)
        {
            return Field + " Like " + getSqlFullLikeFormat(value);
        }

        /// <summary>
        /// Null gives NULL. A value ClsValida.IsNumeric accepts is written with commas turned into
        /// dots, so "12,5" becomes "12.5". Anything else becomes 0 rather than an error.
        /// </summary>
        public static string getSqlNumericFormat(object value)
        {
            if (value == null)
            {
                return "NULL";
            }
            else
            {
                if (ClsValida.IsNumeric(value))
                    return value.ToString().Replace(",", ".");
                else
                    return "0";
            }
        }


        /// <summary>
        /// Null becomes " NULL " with spaces on both sides, so it can be concatenated without extra
        /// padding.
        /// </summary>
        public string getSqDateTimeFormatNull(DateTime? date)
        {
            if (date.HasValue == true)
                return getSqDateTimeFormat(date.Value);
            else
                return " NULL ";
        }

        /// <summary>
        /// Only years strictly after 1900 are written. Any date in 1900 or earlier, including
        /// DateTime.MinValue, becomes " NULL ".
        /// </summary>
        public string getSqDateTimeFormatNullEvenIn1900(DateTime? date)
        {
            if (date.HasValue == true)
            {
                if (date.Value.Year > 1900) 
                     return getSqDateTimeFormat(date.Value);
            }
            
            return " NULL ";
        }               
        
        /// <summary>
        /// Renders a date-time literal for m_provider. Only the first group keeps milliseconds;
        /// every other branch drops fractions of a second. No time-zone conversion is done.
        /// </summary>
        public string getSqDateTimeFormat(DateTime date)
        {
            switch (m_provider)
            {
                case ProvidersEnum.DB_SQL:
                case ProvidersEnum.DB_FOX:
                case ProvidersEnum.DB_ACCESS:
                case ProvidersEnum.DB_SQL2005:
                    // ODBC timestamp escape, e.g. a time of 14:05:09.25 ends in "14:05:09.250'}".
                    return "{ts'" + string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", date) + "'}";

                case ProvidersEnum.DB_TEXT:
                case ProvidersEnum.DB_ORACLE:
                    // An explicit format mask is passed so Oracle does not depend on the session's
                    // default date format.
                    return "TO_DATE('" + string.Format("{0:yyyy-MM-dd HH:mm:ss}", date) + "', 'YYYY-MM-DD HH24:MI:SS')";
                case ProvidersEnum.DB_EXCEL:
                case ProvidersEnum.DB_ODBC:
                case ProvidersEnum.DB_XML:
                case ProvidersEnum.DB_MYSQL:
                    return "'" + string.Format("{0:yyyy-MM-dd HH:mm:ss}", date) + "'";
        
                case ProvidersEnum.DB_SQLITE:
                    return "'" + string.Format("{0:yyyy-MM-dd HH:mm:ss}", date) + "'";

                default:
                    return "'" + string.Format("{0:yyyy-MM-dd HH:mm:ss}", date) + "'";
            }
        }

        /// <summary>
        /// Null yields NULL on every branch. On MySQL, backslashes are doubled before quotes, so
        /// a\'b becomes 'a\\''b'.
        /// </summary>
        public string getSqlStringUnicodeFormat(string value)
        {
            switch (m_provider)
            {
                case ProvidersEnum.DB_SQL:
                case ProvidersEnum.DB_SQL2005:            
                    // Only the SQL Server providers get the N prefix for a Unicode literal; all
                    // others but MySQL get a plain quoted string.
                    return "N" + getSqlStringFormat(value);
                case ProvidersEnum.DB_MYSQL:
                    // MySQL reads a backslash in a literal as an escape, so it is doubled there.
                    return getSqlStringFormat(value == null ? null : value.Replace(@"\", @"\\"));
            }
            return getSqlStringFormat(value);
        }

        /// <summary>
        /// Empty or null input gives " NULL ". Otherwise the text must consist only of 0-9, a-f or
        /// A-F characters, so a leading "0x" or spaces make it throw ArgumentException.
        /// </summary>
        public string getSqBynaryFormat(string strHex)
        {
            if (strHex == null || strHex.Length == 0)
                return " NULL ";

            if (!IsHexString(strHex))
                throw new ArgumentException("Value is not a hexadecimal string.", nameof(strHex));

            switch (m_provider)
            {
                case ProvidersEnum.DB_ORACLE:
                    // On Oracle the hex text becomes raw bytes for the BLOB of imageType instead of
                    // a 0x binary literal.
                    return " TO_BLOB (HEXTORAW ('" + strHex + "')) ";


                // Every provider except Oracle gets a hex binary literal, e.g. "FF00" becomes
                // 0xFF00.
                default:
                    return "0x" + strHex;
            }

        }


        /// <summary>
        /// Uri.IsHexDigit accepts digits and letters a-f in either case. An empty string returns
        /// true, but the caller has already turned empty input into NULL.
        /// </summary>
        private static bool IsHexString(string value)
        {
            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Null or empty arrays give lowercase "null" without spaces; SQL keywords are
        /// case-insensitive. Other arrays are turned into hex text by ClsValida.ByteArrayToHex and
        /// then checked and formatted by the string overload.
        /// </summary>
        public string getSqBynaryFormat(byte[] Hex) 
        {
        	if(Hex==null || Hex.Length == 0)
            {
	            return "null";
           	}
			return getSqBynaryFormat (ClsValida.ByteArrayToHex(Hex));  
		}	
     
   		//******************************************************
        // retorna a string sql para selecionar a coluna da primary key
	    //******************************************************
		public string QueryStrGetPrimaryKey(String psTableName)
		{
		    // The table name is always passed as a quoted literal, and most branches compare names
		    // in upper case, so the match ignores case there.
		    switch(m_provider)
		    {
				case ProvidersEnum.DB_SQL:
				case ProvidersEnum.DB_SYBASE_ASA:
				case ProvidersEnum.DB_SYBASE_ASE:
                case ProvidersEnum.DB_SQL2005:
				    // Keeps the key-usage rows whose constraint is a primary key. The nolock hint
				    // reads the catalog without waiting on locks.
				    return "SELECT column_name FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE  with (nolock) WHERE OBJECTPROPERTY(OBJECT_ID(constraint_name), 'IsPrimaryKey') = 1 AND upper(table_name) = upper(" + getSqlStringFormat(psTableName) + ")";

				case ProvidersEnum.DB_FOX:
				case ProvidersEnum.DB_ACCESS:
				case ProvidersEnum.DB_TEXT:
				case ProvidersEnum.DB_ORACLE:
					return	" SELECT cols.column_name FROM ALL_CONSTRAINTS CONS, ALL_CONS_COLUMNS COLS WHERE UPPER(cols.table_name) = UPPER(" + getSqlStringFormat(psTableName) + ") AND cons.constraint_type = 'P' AND cons.constraint_name = cols.constraint_name AND CONS.OWNER = COLS.OWNER and cons.status = 'ENABLED'";
					
				// Limited to the connection's current schema, and relies on MySQL naming every
				// primary key constraint PRIMARY.
				case ProvidersEnum.DB_MYSQL:
					return "SELECT kcu.column_name FROM information_schema.key_column_usage kcu \r\n" +
							"WHERE table_schema = schema() AND    constraint_name = 'PRIMARY'        \r\n" +
							"AND Upper(table_name) = Upper(" + getSqlStringUnicodeFormat(psTableName) + ") ";

				case ProvidersEnum.DB_EXCEL:
				case ProvidersEnum.DB_ODBC:
				case ProvidersEnum.DB_XML:
				case ProvidersEnum.DB_DB2:
				case ProvidersEnum.DB_CLIPPER:
				case ProvidersEnum.DB_INFORMIX:
					// Checks index parts 1 through 16 of the constraint's index, so a key column
					// in any of those positions is returned. The table name is compared exactly,
					// without upper-casing.
					return	" select col.colname as column_name from sysconstraints c, systables t, sysindexes i, syscolumns col where t.tabname = " + getSqlStringFormat(psTableName) + 
							"   and t.tabid = c.tabid " +
							"   and i.tabid = c.tabid and i.idxname = c.idxname " +
							"   and col.colno in (i.part1, i.part2, i.part3, i.part4, i.part5, i.part6, i.part7, i.part8, i.part9, i.part10, i.part11, i.part12, i.part13, i.part14, i.part15, i.part16) " +
							"   and t.tabid  = col.tabid " + 
							"   and c.constrtype = 'P'";

                // Returns every column of the table with its pk field, so the caller has to keep
                // rows where pk is non-zero.
                case ProvidersEnum.DB_SQLITE:
                    return "pragma table_info(" + getSqlStringFormat(psTableName) + ")";

				// Unlisted providers such as DB_POSTGRESQL get an empty query.
				default:
					return "";
				}
		}
    }
    /// <summary>
    /// Static helpers that only read directory listings or copy files, holding no state between
    /// calls.
    /// </summary>
    public class FileHelper
{

    /// <summary>
    /// busca arquivos novos por data hora, Top arquivos que não comece  com notpattern, ordenado por data hora decrescente
    /// </summary>
    /// <param name="path"></param>
    /// <param name="since"></param>
    /// <param name="top"></param>
    /// <param name="notpattern"></param>
    /// <param name="patter"></param>
    /// <returns></returns>
    public static List<string> GetNewestTopFile(string path, DateTime since,int top, string notpattern, string patter)
    {
        // Looks only in path itself, using patter as the search pattern. It keeps files written at
        // or after since whose names do not start with notpattern (null turns this test off),
        // newest first. Example: top 3 with five matches returns the three newest names, without
        // directory paths; a top of 0 returns an empty list.
        var list = new DirectoryInfo(path).GetFiles(patter).Where(d => (d.LastWriteTime >= since && (notpattern == null || (notpattern != null && !d.Name.StartsWith(notpattern))))).OrderByDescending(o => o.LastWriteTime).Take(top).Select(s => s.Name);
        return list.ToList();
    }

    /// <summary>
    /// Recurses into every subdirectory, and each one contributes its own newest qualifying file or
    /// null. Nulls sort as DateTime.MinValue, so a real file always wins, and the result is null
    /// when nothing qualifies. An unreadable directory throws here.
    /// </summary>
    public static FileInfo GetNewestFile(DirectoryInfo directory, DateTime since)
    {
        return
            directory.GetFiles()
            .Where(d => d.LastWriteTime >= since)               
            .Union(directory.GetDirectories().Select(d => GetNewestFile(d, since)))
            .OrderByDescending(f => (f == null ? DateTime.MinValue : f.LastWriteTime))
            .FirstOrDefault();
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion, so deep trees do not grow the
    /// call stack. Directories pop in last-pushed order, and full paths are returned.
    /// </summary>
    public static List<string> GetFilesRecursive(string rootDirectory)
    {
        List<string> result = new List<string>();
        Stack<string> stack = new Stack<string>();

        stack.Push(rootDirectory);

        while (stack.Count > 0)
        {
            // If listing a directory throws, that directory's subtree is skipped. Files already
            // added from it stay in the result.
            string dir = stack.Pop();
            try
            {
                result.AddRange(Directory.GetFiles (dir, "*.*"));
                // Add all immediate file paths.

                foreach (string dn in Directory.GetDirectories(dir))
                {
                    stack.Push(dn);
                }
            }
            catch
            {
                // Could not open the directory.
            }
        }
        return result;
    }
    /// <summary>
    /// Copies the tree depth-first. Same-named files in the destination are overwritten, and
    /// destination files absent from the source are kept. Any I/O exception propagates and leaves a
    /// partial copy.
    /// </summary>
    public static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        // Directories are created as the recursion reaches them, so nested destinations need not
        // exist beforehand.
        if (!Directory.Exists(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // Copy all files from the current directory
        foreach (string sourceFile in Directory.GetFiles(sourceDirectory))
        {
            string destinationFile = Path.Combine(destinationDirectory, Path.GetFileName(sourceFile));
            File.Copy(sourceFile, destinationFile, true); // Overwrite if exists
        }

        // Recursively copy subdirectories
        foreach (string sourceSubDirectory in Directory.GetDirectories(sourceDirectory))
        {
            string destinationSubDirectory = Path.Combine(destinationDirectory, Path.GetFileName(sourceSubDirectory));
            CopyDirectory(sourceSubDirectory, destinationSubDirectory);
        }
    }
}

}
