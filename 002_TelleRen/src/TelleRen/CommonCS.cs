/*
 * Runs database work for the application through implementations of IDatabaseOperations, which
 * DatabaseOperationsFactory chooses and caches. APIDatabaseOperations turns each SqlCommand into a
 * JSON body holding its text, command type and parameter values. It posts that body to the central
 * server endpoint read from the settings and rebuilds the reply as a DataTable, a scalar or
 * nothing. ExecuteSqlCommand is the shared step and raises on any failed call. Byte-array reads
 * and OpenConnection instead use a direct SqlConnection built from Defaults.ConnectionString.
 * GetMsSqlWhere rewrites filter criteria text into a SQL WHERE fragment, and Contact is the data
 * object filled when a contact is downloaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.Http;
using TelleRen.XpoGenerated;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Drawing.Imaging;
using RestSharp;
using Newtonsoft.Json;

namespace TelleRen
{
    /// <summary>
    /// Implements the operations by calling the central server's SQL API over HTTPS. It holds no
    /// state, so every call reads the endpoint setting again and builds a new RestClient.
    /// </summary>
    public class APIDatabaseOperations : IDatabaseOperations
    {
        /// <summary>
        /// Sends a batch of commands to the executeMultiple endpoint in one POST and returns the
        /// raw response. It does not check the status, so a caller must test IsSuccessful and read
        /// Content itself.
        /// </summary>
        private IRestResponse ExecuteSqlCommands(List<SqlCommand> commands)
        {

            // Only certificates that the machine trusts are accepted: a self-signed central
            // server certificate must be installed as trusted.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                                                                                                                    // Initialize RestClient
            var client = new RestClient(SettingsHelper.GetSettingFromDataBase("CentralServerAPIEndpoint", null, "Specifies the endpoint where the Central Server API is running", "https://localhost:5001"));
            // Prepare request
            var request = new RestRequest("/api/SQL/executeMultiple", Method.POST);

            // Each command becomes an object with its text, its command type and a dictionary from
            // parameter name to value.
            var commandsData = commands.Select(cmd => new
            {
                CommandText = cmd.CommandText,
                CommandType = cmd.CommandType,
                Parameters = cmd.Parameters?.Cast<SqlParameter>().ToDictionary(p => p.ParameterName, p => p.Value)
            }).ToList();

            // The list is sent wrapped in a ListOfCommands property, not as a bare JSON array.
            request.AddJsonBody(new { ListOfCommands = commandsData });
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            // Execute POST request
            // Execute the request, specifying the type to deserialize the response into
            var response = client.Execute(request);


             return response;
        }

        /// <summary>
        /// Wraps the text in a parameterless SqlCommand, whose CommandType defaults to Text, so it
        /// takes the same API path as the command overload.
        /// </summary>
        public DataTable SqlGetDataTable(string cmdText)
        {
            SqlCommand cmd = new SqlCommand(cmdText);
            return SqlGetDataTable(cmd);
        }

        /// <summary>
        /// ExecuteSqlCommand throws before this point on any failed call, so Content here is a
        /// successful reply. Json.NET reads it as an array of row objects and infers each column's
        /// type from the JSON; no ConvertColumnTypes step is applied here.
        /// </summary>
        public DataTable SqlGetDataTable(SqlCommand cmd)
        {

            IRestResponse response = ExecuteSqlCommand(cmd);

            // Assuming the response content is JSON and you need to convert it directly to DataTable
            DataTable dt = JsonConvert.DeserializeObject<DataTable>(response.Content);

            return dt;
        }


        /// <summary>
        /// The reply is deserialized straight into TDataTable, and only a request for a plain
        /// DataTable goes through ConvertColumnTypes afterwards.
        /// </summary>
        public TDataTable SqlGetTypedDataTable<TDataTable>(SqlCommand cmd) where TDataTable : DataTable, new()
        {
            // Use RestSharp (or your preferred REST client) to make a POST request
            IRestResponse response = ExecuteSqlCommand(cmd);

            // Assuming the response content is JSON and you need to convert it directly to TDataTable
            TDataTable dt = JsonConvert.DeserializeObject<TDataTable>(response.Content);

            // The exact-type check means a DataTable subclass keeps the column types it was
            // deserialized into.
            if (typeof(TDataTable) == typeof(DataTable))
            {
                // Convert the DataTable columns to proper types
                DataTable convertedDt = ConvertColumnTypes((DataTable)(object)dt);

                return (TDataTable)(object)convertedDt;
            }
            else
                return dt;
            
        }

        /// <summary>
        /// Rebuilds the table with adjusted column types. Json.NET infers whole-number columns as
        /// Int64, and those become Int32. A string column becomes Guid only when every row holds
        /// parseable Guid text. For example, a column with "3f2504e0-4f89-11d3-9a0c-0305e82c3301"
        /// in one row and an empty cell in another stays string. Types are changed on an empty
        /// clone because a DataColumn's type can't be changed once the column holds data.
        /// </summary>
        private DataTable ConvertColumnTypes(DataTable original)
        {
            DataTable result = original.Clone();
            foreach (DataColumn col in result.Columns)
            {
                if (col.DataType == typeof(System.Int64))
                {
                    col.DataType = typeof(System.Int32);
                }
                if (col.DataType == typeof(System.String))
                {
                    // check if the value can be converted in Guid
                    bool allGuids = true;
                    // On a table with no rows this loop never runs, so allGuids stays true and
                    // every string column becomes Guid.
                    foreach (DataRow row in original.Rows)
                    {
                        string val = row[col.ColumnName]?.ToString();
                        if (string.IsNullOrEmpty(val))
                        {
                            // A null or empty cell rules the column out, but the scan keeps going
                            // instead of breaking; the outcome is the same as after a parse
                            // failure.
                            allGuids = false;
                        }
                        else if (!Guid.TryParse(val, out _))
                        {
                            allGuids = false;
                            break;
                        }
                    }
                    if (allGuids) col.DataType = typeof(System.Guid);
                }
            }

            foreach (DataRow row in original.Rows)
            {
                // ImportRow copies each value into the clone and converts it to the clone's column
                // type, so Guid text becomes Guid values.
                result.ImportRow(row);
            }

            return result;
        }

        /// <summary>
        /// Builds a parameterless text command and defers to the command overload.
        /// </summary>
        public object SqlExecuteScalar(string cmdText)
        {
            SqlCommand cmd = new SqlCommand(cmdText);
            return SqlExecuteScalar(cmd);
        }

        /// <summary>
        /// ExecuteSqlCommand is called outside the try, so a failed call or error status reaches
        /// the caller as an exception, while a malformed reply goes to ErrorHandling and yields
        /// null. The result is the first property of the first row object. For [{"Code":"ITA"}] it
        /// returns "ITA", and for [] or [{}] it returns null; a JSON whole number comes back as
        /// Int64.
        /// </summary>
        public object SqlExecuteScalar(SqlCommand cmd)
        {
            IRestResponse response = ExecuteSqlCommand(cmd);
            try
            {
                // An empty body counts as no result instead of failing as invalid JSON.
                if (response == null || response.Content == string.Empty)
                    return null;
                // Parse the content as JArray constructed in executeSqlCommand API
                JArray jsonArray = JArray.Parse(response.Content);
                if (jsonArray.Count == 0)
                {
                    // No rows returned
                    return null;
                }

                // Get the first JObject
                var firstObject = (JObject)jsonArray[0];

                // Return the first property value
                if (firstObject.Properties().Any())
                {
                    var firstProperty = firstObject.Properties().First();
                    return firstProperty.Value.ToObject<object>();
                }
            }

            catch(Exception ex)
            {
                ErrorHandling.HandleException(ex);
            }

            return null;
        }
       
        /// <summary>
        /// Posts one command to the execute endpoint and hands back the response only when the call
        /// succeeded. The certificate callback set on ServicePointManager is process-wide, so it
        /// governs every later HTTPS call made through that stack, not only this one.
        /// </summary>
        private IRestResponse ExecuteSqlCommand(SqlCommand cmd )
        {
            // API Schema for executing a specific command
            // Only certificates that the machine trusts are accepted: a self-signed central
            // server certificate must be installed as trusted.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                                                                                                                    // Initialize RestClient
            var client = new RestClient(SettingsHelper.GetSettingFromDataBase("CentralServerAPIEndpoint", null, "Specifies the endpoint where the Central Server API is running", "https://localhost:5001"));
            // Prepare request
            var request = new RestRequest("/api/SQL/execute", Method.POST);
            Dictionary<string, object?> paramsDictionary = new Dictionary<string, object?>();
            if (cmd.Parameters != null)
            {
                // Only the name and value of each parameter are sent, with DBNull turned into JSON
                // null, so a parameter's SqlDbType and size do not travel with the request.
                paramsDictionary = cmd.Parameters.Cast<SqlParameter>().ToDictionary(p => p.ParameterName, p => p.Value == DBNull.Value ? null : p.Value);
            }
            
            // Parameter names keep whatever prefix the caller used, so GetCountryCodeForStore
            // sends {"@StoreId": 5} for store 5.
            request.AddJsonBody(new { CommandText = cmd.CommandText, CommandType = cmd.CommandType, Parameters = paramsDictionary });
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");
            // Execute POST request
            // Execute the request, specifying the type to deserialize the response into
            var response = client.Execute(request);

            // A failed call or an error status throws with the server's error, or the transport's
            // when there is no body, so no caller takes a failure for an empty result or a write.
            if (!response.IsSuccessful)
                throw new Exception(string.IsNullOrEmpty(response.Content) ? response.ErrorMessage : response.Content);

            return response;
        }

        /// <summary>
        /// Fetches a contact from the central server by id, fiscal code or fidelity card barcode,
        /// then maps and saves it locally through ContactOperations. Any status other than 200,
        /// including a transport failure, returns null instead of throwing, so callers see a failed
        /// call and a missing contact the same way.
        /// </summary>
        public Contact DownloadAndSaveContact(int storeId, int cashRegister, Guid? contactId, string fiscalCode, string fidelityCardBarcode)
        {
            // Only certificates that the machine trusts are accepted: a self-signed central
            // server certificate must be installed as trusted.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

            // Initialize RestClient
            var client = new RestClient(SettingsHelper.GetSettingFromDataBase("CentralServerAPIEndpoint", null, "Specifies the endpoint where the Central Server API is running", "https://localhost:5001"));

            // Prepare request
            var request = new RestRequest("/api/Contacts/Download", Method.GET);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json");

            // Add query parameters
            request.AddQueryParameter("storeId", storeId.ToString());
            request.AddQueryParameter("cashRegister", cashRegister.ToString());

            // Optional filters are added only when given, while storeId, cashRegister and
            // exist=true are sent on every call.
            if (contactId != null)
                request.AddQueryParameter("contactId", contactId.ToString());
            if (!string.IsNullOrEmpty(fiscalCode))
                request.AddQueryParameter("fiscalCode", fiscalCode);
            if (!string.IsNullOrEmpty(fidelityCardBarcode))
                request.AddQueryParameter("fidelityCardBarcode", fidelityCardBarcode);

            // optional exist parameter
            request.AddQueryParameter("exist", "true");
            // Execute GET request
            var response = client.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                var errorResult = response.Content;
                if (string.IsNullOrEmpty(errorResult))
                    errorResult = response.ErrorMessage;

                return null;
            }

            Contact contact;
            try
            {
                // The whole response is handed over for mapping and saving, and any exception from
                // that step is replaced by this single message.
                contact = ContactOperations.MapContactDtoToXpoAndSave( storeId, response);
            }
            catch
            {
                throw new Exception("Unable to deserialize contact from API response");
            }
            return contact;
        }

        /// <summary>
        /// Same flow as the one-argument overload: transport failures and error statuses throw, and
        /// malformed replies go to ErrorHandling and return null.
        /// </summary>
        public object SqlExecuteScalar(SqlCommand cmd, bool showWarningError)
        {
            IRestResponse response = ExecuteSqlCommand(cmd);

            try
            {
                if (response == null || response.Content == string.Empty)
                    return null;
                // Parse the content as JArray constructed in executeSqlCommand API
                JArray jsonArray = JArray.Parse(response.Content);
                if (jsonArray.Count == 0)
                {
                    // No rows returned
                    return null;
                }

                // Get the first JObject
                var firstObject = (JObject)jsonArray[0];

                // Return the first property value
                if (firstObject.Properties().Any())
                {
                    var firstProperty = firstObject.Properties().First();
                    return firstProperty.Value.ToObject<object>();
                }
            }


            catch (Exception ex)
            {
                ErrorHandling.HandleException(ex);
            }

            return null;
        }

        public void SqlExecuteNonQuery(string cmdText)
        {
            SqlCommand cmd = new SqlCommand(cmdText);
            SqlExecuteNonQuery(cmd);
        }
        /// <summary>
        /// Discards the reply. ExecuteSqlCommand throws on any failure, so returning normally means
        /// the server answered with a success status.
        /// </summary>
        public void SqlExecuteNonQuery(SqlCommand cmd)
        {
            ExecuteSqlCommand(cmd);
        }


        /// <summary>
        /// Reads directly from SQL Server through Defaults.ConnectionString instead of going
        /// through the API. A database NULL gives an empty array. No row gives null, and so does
        /// any exception, including a non-binary value failing the cast. A null result can
        /// therefore mean either no row or a failure.
        /// </summary>
        public byte[] SqlExecuteByteArray(string query)
        {
            SqlConnection myconnection = new SqlConnection(Defaults.ConnectionString);

            SqlCommand cmd = new SqlCommand(query, myconnection);

            try
            {
                myconnection.Open();
                object obj = cmd.ExecuteScalar();
                if (obj is DBNull)
                    return new byte[0];

                return (byte[])obj;
            }
            catch (System.Exception)
            {
                return null;
            }
            finally
            {
                // Closing in finally releases the connection on the return paths and after the
                // catch alike.
                myconnection.Close();
            }
        }




        /// <summary>
        /// Turns an XPO criteria string into a bare SQL WHERE fragment by rewriting text. The
        /// string is parsed into a CriteriaOperator by its explicit conversion and rendered as SQL
        /// by DevExpress. The result is then stripped of brackets and its object paths are remapped
        /// to column names. With getForExtraTreatments false the names carry the P, PSF, PF, PR,
        /// PL, PS and PG aliases; otherwise they are bare column names. Function-style operators
        /// left in the text are then rewritten into LIKE and BETWEEN forms.
        /// </summary>
        public string GetMsSqlWhere(string xpoCriteria, Boolean getForExtraTreatments)
        {
            DevExpress.Data.Filtering.CriteriaOperator crit = (CriteriaOperator)xpoCriteria;

            string msSqlQuery = CriteriaToWhereClauseHelper.GetMsSqlWhere(crit);
            if (msSqlQuery == "null")
                return null;
            // Drops the first two characters and the last one of the rendered text; a result
            // shorter than three characters would make Substring throw.
            msSqlQuery = msSqlQuery.Substring(2, msSqlQuery.Length - 2 - 1);
            // Quotes inside values stay doubled, as the criteria escape them, so the clause pasted
            // into SQL text keeps each value a literal.
            string wheres = msSqlQuery.Replace("]", "");
            // Together with the previous line, "[ProductId.Code]" becomes "ProductId.Code", which
            // the path replacements below rely on.
            wheres = wheres.Replace("[", "");
            if (getForExtraTreatments == false)
            {
                // Longer paths are replaced before the bare ProductId on the last line. Otherwise
                // "ProductId.Code" would first turn into "P.ProductId.Code" and never match.
                wheres = wheres.Replace("ProductId.Code", "P.Code");
                wheres = wheres.Replace("ProductId.Name", "P.Name");
                wheres = wheres.Replace("ProductId.ProductSubfamilyId.ProductSubfamilyId", "PSF.ProductSubfamilyId");
                wheres = wheres.Replace("ProductId.ProductSubfamilyId.ProductFamilyId.ProductFamilyId", "PF.ProductFamilyId");
                wheres = wheres.Replace("ProductId.ProducerLineId.ProducerId.ProducerId", "PR.ProducerId");
                wheres = wheres.Replace("ProductId.ProducerLineId.ProducerLineId", "PL.ProducerLineId");
                wheres = wheres.Replace("ProductId.SeasonId.SeasonId", "PS.SeasonId");
                wheres = wheres.Replace("ProductId.ProductGroupId.ProductGroupId", "PG.ProductGroupId");
                wheres = wheres.Replace("ProductId", "P.ProductId");
            }
            else
            {
                // Same ordering rule, mapping to flattened names without table aliases, for
                // example "ProductId.Name" to "ProductName".
                wheres = wheres.Replace("ProductId.Code", "Code");
                wheres = wheres.Replace("ProductId.Name", "ProductName");
                wheres = wheres.Replace("ProductId.ProductSubfamilyId.ProductSubfamilyId", "ProductSubfamilyId");
                wheres = wheres.Replace("ProductId.ProductSubfamilyId.ProductFamilyId.ProductFamilyId", "ProductFamilyId");
                wheres = wheres.Replace("ProductId.ProducerLineId.ProducerId.ProducerId", "ProducerId");
                wheres = wheres.Replace("ProductId.ProducerLineId.ProducerLineId", "ProducerLineId");
                wheres = wheres.Replace("ProductId.SeasonId.SeasonId", "SeasonId");
                wheres = wheres.Replace("ProductId.ProductGroupId.ProductGroupId", "ProductGroupId");
                wheres = wheres.Replace("ProductId", "ProductId");
            }



            // Rewrites each Contains call, read as Contains(Name, 'value') with one space after
            // the comma; the first ')' after the opening parenthesis ends the call. For example,
            // "Contains(P.Name, 'abc')" gives sub2 "P.Name" and sub3 "abc" and becomes "P.Name
            // LIKE '%abc%'". Replace swaps every identical occurrence at once, and the loop ends
            // when no "Contains(" is left.
            while (wheres.Contains("Contains("))
            {
                int offsetcont = ("Contains(").Length;
                int iStartCont = wheres.IndexOf("Contains(");
                int iUndercost = wheres.IndexOf(")", iStartCont + offsetcont);
                string sub = wheres.Substring(iStartCont, iUndercost - iStartCont + 1);
                int iComma = sub.IndexOf(",");
                string sub2 = sub.Substring(offsetcont, iComma - offsetcont);
                // Skips the comma and the one space after it; the next line then drops the closing
                // parenthesis.
                string sub3 = sub.Substring(iComma + 2);
                sub3 = sub3.Remove(sub3.Length - 1);
                sub2 = sub2.Replace("'", "");
                sub3 = sub3.Replace("'", "");

                wheres = wheres.Replace(sub, sub2 + " LIKE '%" + sub3 + "%'");
            }

            // Turns the parentheses into spaces and the comma into AND. In "Qty Between(1, 5)" the
            // matched part "Between(1, 5)" becomes "Between 1 AND 5 ".
            while (wheres.Contains("Between("))
            {
                int offsetcont = ("Between(").Length;
                int iStartCont = wheres.IndexOf("Between(");
                int iUndercost = wheres.IndexOf(")", iStartCont + offsetcont);
                string sub = wheres.Substring(iStartCont, iUndercost - iStartCont + 1);
                string newsub = sub.Replace("(", " ");
                newsub = newsub.Replace(")", " ");
                newsub = newsub.Replace(",", " AND");
                wheres = wheres.Replace(sub, newsub);
            }

            // Parses the same way as Contains but puts the wildcard only at the end:
            // "StartsWith(P.Code, 'AB')" becomes "P.Code LIKE 'AB%'".
            while (wheres.Contains("StartsWith("))
            {
                int offsetcont = ("StartsWith(").Length;
                int iStartCont = wheres.IndexOf("StartsWith(");
                int iUndercost = wheres.IndexOf(")", iStartCont + offsetcont);
                string sub = wheres.Substring(iStartCont, iUndercost - iStartCont + 1);
                int iComma = sub.IndexOf(",");
                string sub2 = sub.Substring(offsetcont, iComma - offsetcont);
                string sub3 = sub.Substring(iComma + 2);
                sub3 = sub3.Remove(sub3.Length - 1);
                sub2 = sub2.Replace("'", "");
                sub3 = sub3.Replace("'", "");

                wheres = wheres.Replace(sub, sub2 + " LIKE '" + sub3 + "%'");
            }

            // Puts the wildcard only at the start: "EndsWith(P.Code, 'AB')" becomes "P.Code LIKE
            // '%AB'".
            while (wheres.Contains("EndsWith("))
            {
                int offsetcont = ("EndsWith(").Length;
                int iStartCont = wheres.IndexOf("EndsWith(");
                int iUndercost = wheres.IndexOf(")", iStartCont + offsetcont);
                string sub = wheres.Substring(iStartCont, iUndercost - iStartCont + 1);
                int iComma = sub.IndexOf(",");
                string sub2 = sub.Substring(offsetcont, iComma - offsetcont);
                string sub3 = sub.Substring(iComma + 2);
                sub3 = sub3.Remove(sub3.Length - 1);
                sub2 = sub2.Replace("'", "");
                sub3 = sub3.Replace("'", "");

                wheres = wheres.Replace(sub, sub2 + " LIKE '%" + sub3 + "'");
            }

            return wheres;
        }

        /// <summary>
        /// Returns the ISO3 code of the country of the company that owns the store, falling back to
        /// the country's plain Code. A store with no match yields null through SqlExecuteScalar,
        /// and a non-string value would make the cast throw.
        /// </summary>
        public string GetCountryCodeForStore(int storeId)
        {
            SqlCommand cmdSelStores = new SqlCommand("SELECT ISNULL(CT.CodeISO3, CT.Code) as Code " +
                                                             "FROM Stores S " +
                                                             "JOIN Companies C     ON C.CompanyId = S.CompanyId " +
                                                             "JOIN Countries CT     ON CT.CountryId = C.CountryId " +
                                                             "WHERE S.StoreId = @StoreId");
            cmdSelStores.Parameters.AddWithValue("@StoreId", storeId);
            return (string)SqlExecuteScalar(cmdSelStores);
        }

        /// <summary>
        /// Probes the central server with SELECT GETDATE() until it answers or the user cancels.
        /// Failures reach the catch here because ExecuteSqlCommand throws outside
        /// SqlExecuteScalar's try. Retry repeats the probe, Cancel returns false and success
        /// returns true.
        /// </summary>
        public bool ValidateRemoteConnection()
        {
            bool reConnect;
            do
            {
                try
                {
                    LogHandling.LogMessageToDisk("Remote connection needed");
                    SqlCommand cmd = new SqlCommand("SELECT GETDATE()");
                    cmd.CommandTimeout = 5;
                    // The scalar value is ignored; only whether the call throws matters.
                    this.SqlExecuteScalar(cmd);
                    reConnect = false;

                    LogHandling.LogMessageToDisk("Remote connection established");
                }
                catch (Exception ex)
                {
                    LogHandling.LogMessageToDisk(ex.Message);
                    string message = Properties.Resources.DatabaseOperationsTheConnectionCouldNotBeEstablishedWithHeadquarter;
                    reConnect = DialogResult.Retry == MessageBox.Show(message + Environment.NewLine, "TelleRen", MessageBoxButtons.RetryCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    if (reConnect == false)
                    {
                        return false;
                    }
                }
            } while (reConnect);

            return true;
        }

        /// <summary>
        /// Serves direct SQL, not the API. A command without a connection gets a new one from
        /// Defaults.ConnectionString, and an already open connection is left as it is. The caller
        /// owns the opened connection and must close it.
        /// </summary>
        public void OpenConnection(SqlCommand cmd)
        {
            if (cmd.Connection == null)
                cmd.Connection = new SqlConnection(Defaults.ConnectionString);
            if (cmd.Connection.State != ConnectionState.Open)
                cmd.Connection.Open();
        }
        /// <summary>
        /// Remote connection method type
        /// </summary>
        public enum RemoteConnectionStringType
        {
            /// <summary>
            /// Legacy way to specify the hard coded connection string
            /// </summary>
            StoreServer = 0,

            /// <summary>
            /// Use the connection string specified in the "CentralServerConnection" setting
            /// </summary>
            CentralServer = 1
        }
    }
}
 /** 
  *	Represents the business entity Contact.
  **/

namespace TelleRen
{
    /// <summary>
    /// Plain data object for a contact, with nullable properties for optional values; ContactId and
    /// CreateTime are the only value-type members that cannot be null.
    /// </summary>
    public class Contact
    {
    
    		public System.Guid ContactId{ get; set; }
    		public int? NumericId{ get; set; }
    		public string ExternalCode{ get; set; }
    		public string FirstName{ get; set; }
    		public string LastName{ get; set; }
    		public string VatCode{ get; set; }
    		public string FiscalCode{ get; set; }
    		public string StreetName{ get; set; }
    		public string StreetNumber{ get; set; }
    		public string ApartmentNumber{ get; set; }
    		public string PostalCode{ get; set; }
    		public string City{ get; set; }
    		public string RegionCode{ get; set; }
    		public int? CountryId{ get; set; }
    		public bool? RestrictedTrafficZone{ get; set; }
    		public bool? Lift{ get; set; }
    		public string Tel{ get; set; }
    		public string Mobile{ get; set; }
    		public string Fax{ get; set; }
    		public string Email{ get; set; }
    		public DateTime? BirthDate{ get; set; }
    		public string BirthCity{ get; set; }
    		public string Gender{ get; set; }
    		public DateTime CreateTime{ get; set; }
    		public DateTime? LastUpdateTime{ get; set; }
    		public string FacebookId{ get; set; }
    		public string TwitterId{ get; set; }
    		public DateTime? TransferTime{ get; set; }
    		public string Notes{ get; set; }
    		public int? OptimisticLockField{ get; set; }
    		public int? ObjectType{ get; set; }
    		public int? ContactTypeId{ get; set; }
    		public int? CreateStoreId{ get; set; }
    		public DateTime? LastPurchaseDate{ get; set; }
    		public int? DefaultDeliveryAlternativeAddressId{ get; set; }
    		public string PublicAdministrationCode{ get; set; }
    		public DateTime? PublicAdministrationActivationDate{ get; set; }
    		public int? CountryVatId{ get; set; }
    		public bool? IsUe{ get; set; }
    		public bool? IsLegalPerson{ get; set; }
    		public DateTime? ReceiveTime{ get; set; }
    		public bool? AuthMarketingNotifications{ get; set; }
    		public bool? AuthMarketingAnalysis{ get; set; }
    		public bool? AuthSensitiveData{ get; set; }
    		public string OlapUserId{ get; set; }
    		public DateTime? ExpiryDateFrom{ get; set; }
    		public DateTime? ExpiryDateTo{ get; set; }
    		public int? BankId{ get; set; }
    		public int? PaymentTypeId{ get; set; }
    		public int? VatId{ get; set; }
    		public string EidestinationCode{ get; set; }
    		public bool? AuthThirdPartiesAnalysis{ get; set; }
    		public DateTime? PrivacySignTime{ get; set; }
    		public string FidelityCustomerId{ get; set; }
    		public DateTime? DisableTime{ get; set; }
    		public Guid? DisableUserId{ get; set; }
    		public DateTime? BirthDateChild1{ get; set; }
    		public DateTime? BirthDateChild2{ get; set; }
    		public DateTime? BirthDateChild3{ get; set; }
    		public bool? IsEmailVerified{ get; set; }
    		/// <summary>
    		/// Stays null unless set, so a contact without a card carries no FidelityCard object.
    		/// </summary>
    		public FidelityCard FidelityCard { get; set; } = null;

    }
}

namespace TelleRen
{
	/// <summary>
	/// Provides a method to obtain SQL database operation instances (H, L, T, S levels) in a thread-safe manner.
	/// This class implements the Factory Method pattern to ensure that no matter how many times the client asks for the
	/// database operations instance, it always returns the same instance.
	/// </summary>
	public static class DatabaseOperationsFactory
    {
        /// <summary>
        /// Single API instance, created on the first H request made while the setting selects API.
        /// </summary>
        private static IDatabaseOperations _apiInstance;
        /// <summary>
        /// One lock guards both caches, so no two threads create or look up an instance at the same
        /// time.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// SQL instances keyed by level string. Each distinct level, including "H" when the setting
        /// selects SQL, gets one instance, and the keys are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, IDatabaseOperations> _sqlInstances = new Dictionary<string, IDatabaseOperations>();

        /// <summary>
        /// Return the database operations instance
        /// For the H level, if the DatabaseOperationsType setting is set to API, return the instance of the APIDatabaseOperations class
        /// Otherwise, return the instance of the DatabaseOperations class for the requested level
        /// </summary>
        /// <param name="dbLevel"></param>
        /// <returns></returns>
        public static IDatabaseOperations Get(string dbLevel = "L")
        {
            // Any level other than "H" is served by DatabaseOperations, created once per level
            // under the lock.
            if (dbLevel != "H")
            {
                lock (_lock)
                {
                    if (!_sqlInstances.ContainsKey(dbLevel))
                    {
                        _sqlInstances[dbLevel] = new DatabaseOperations(dbLevel);
                    }
                    return _sqlInstances[dbLevel];
                }
            }
            else
            {
                // check if the DatabaseOperationsType setting is set to API
                // in that case, we use the APIDatabaseOperations class
                var operationType = SettingsHelper.GetSettingFromDataBase("DatabaseOperationsType", null, "", "SQL");

                // The setting is read on every H call, outside the lock, so changing it while
                // running switches later calls between the two cached H instances.
                bool useAPI = operationType == "API";

                if (useAPI)
                {
                    lock (_lock)
                    {
                        if (_apiInstance == null)
                        {
                            _apiInstance = new APIDatabaseOperations();
                        }
                        return _apiInstance;
                    }
                }
                else
                {
                    lock (_lock)
                    {
                        if (!_sqlInstances.ContainsKey("H"))
                        {
                            _sqlInstances["H"] = new DatabaseOperations("H");
                        }
                        return _sqlInstances["H"];
                    }
                }
            }
        }
    }

}
