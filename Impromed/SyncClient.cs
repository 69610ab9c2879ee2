/*
 * Reads every non-deleted client from the SQL Server database configured under "Impromed" and
 * turns each row into a PhoneClient with formatted phone numbers. SetupConfiguration must run
 * before RunSync, because it builds the connection string. GetClientData first calls
 * CreateColumnMapping, which finds phone-like columns in FIELD_DEFINITIONS and assigns each one a
 * PhoneClient property. It then selects those columns and converts the rows in parallel, adding
 * clients to a shared list under a lock, so the order of clients in the result is not stable.
 */
using System.Data;
using System.Data.SqlClient;

using FetchIT.Core;
using FetchIT.Core.DatabaseModels;

namespace Impromed
{
    internal class SyncClient : CRM_SDK.IClientSync
    {
        /// <summary>
        /// Stays empty until SetupConfiguration has run.
        /// </summary>
        private string _ConnectionString = "";
        private Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// Item1 is the column name in Clients, Item2 is its user-defined label, and Item3 is the
        /// PhoneClient property it fills, or "" when no slot was assigned.
        /// </summary>
        List<Tuple<string, string, string>> impromedColumnMappings;
        public event CRM_SDK.IClientSync.ClientUpdateDelegate? ClientUpdate;
        /// <summary>
        /// Filled concurrently by the Parallel.ForEach workers, so every Add is done under a lock
        /// on this list.
        /// </summary>
        List<PhoneClient> clientlist = new List<PhoneClient>();
        /// <summary>
        /// Replaces the list on each call, so a list returned earlier is not changed by a later
        /// sync. Exceptions from GetClientData propagate to the caller.
        /// </summary>
        public List<PhoneClient> RunSync()
        {
            Console.WriteLine("Start: " + DateTime.Now.ToString());
            clientlist = new List<PhoneClient>();
            GetClientData();
            Console.WriteLine("End: " + DateTime.Now.ToString());
            return clientlist;

        }

        public void SetupConfiguration(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Reads the keys Server, Database, Username and Password, and uses SQL Server
            // authentication because IntegratedSecurity is false.
            var server = configuration.GetSection("Impromed");
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.IntegratedSecurity = false;
            builder.DataSource = server["Server"];
            builder.InitialCatalog = server["Database"];
            builder.UserID = server["Username"];
            builder.Password = server["Password"];
            _ConnectionString = builder.ConnectionString;

        }

        public void SetupLogger(Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
        }


        private void GetClientData()
        {
            String queryclientdata;
            try
            {
                impromedColumnMappings = CreateColumnMapping();
                string addPhoneNumbers = "";
                foreach (var subItem in impromedColumnMappings)
                {
                    // Each mapped column is bracket-quoted with any ']' doubled, so "Cell]X"
                    // becomes ",[Cell]]X]". The leading comma lets the list follow Last_name. With
                    // no mappings the string stays empty and only the three base columns are
                    // selected.
                    addPhoneNumbers = addPhoneNumbers + ",[" + subItem.Item1.Replace("]", "]]") + "]";
                }

                DataTable dtTemp = new DataTable();
                using (SqlConnection conn = new SqlConnection(_ConnectionString))
                {
                    // Includes rows whose Deleted is NULL or any value other than 1.
                    queryclientdata = "Select Client_Account_ID, First_Name, Last_name " + addPhoneNumbers + " from Clients Where (Deleted IS NULL OR Deleted <> 1) ";
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = queryclientdata;
                        cmd.CommandType = CommandType.Text;
                        using (SqlDataAdapter da = new SqlDataAdapter())
                        {
                            conn.Open();
                            da.SelectCommand = cmd;
                            DataSet ds = new DataSet();
                            da.Fill(ds);
                            conn.Close();
                            // A query that returns zero rows still yields a table, so an empty
                            // Clients table gives an empty list rather than this exception.
                            if (ds.Tables.Count == 0)
                            {
                                throw new Exception("Failed to fetch records");
                            }
                            else
                            {
                                dtTemp = ds.Tables[0];
                            }
                        }
                    }
                }

                if (dtTemp != null && impromedColumnMappings != null)
                {
                    // Rows whose Client_Account_ID is NULL or blank after trimming are skipped,
                    // since Convert.ToString turns DBNull into "".
                    Parallel.ForEach(dtTemp.AsEnumerable(), drTemp =>
                    {
                        PhoneClient client = new PhoneClient();
                        client.ClientId = Convert.ToString(drTemp["Client_Account_ID"]).Trim();
                        if (string.IsNullOrEmpty(client.ClientId))
                            return;
                        client.FirstName = Convert.ToString(drTemp["First_Name"]);
                        client.LastName = Convert.ToString(drTemp["Last_name"]);
                        UpdateClientContactDetails(client, drTemp);
                        lock (clientlist)
                        {
                            clientlist.Add(client);
                        }

                    });
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Selects CLIENTS fields whose name or label mentions phone, cell or fax, sorted by
        /// FIELD_NAME descending; that order decides which field gets USERDEF1 first. The checks
        /// run in the order home, spouse, work, cell, fax, and the first match wins. So "Spouse
        /// Cell" becomes CellPhone2 and "Home Fax" becomes HomePhone. Several fields can share a
        /// non-USERDEF target, and the later one in the list then overwrites the earlier in
        /// UpdateClientContactDetails.
        /// </summary>
        private List<Tuple<string, string, string>> CreateColumnMapping()
        {
            List<Tuple<string, string, string>> Mapping = new List<Tuple<string, string, string>>();
            List<string> availableMapCols = new List<string>() { "USERDEF1", "USERDEF2", "USERDEF3", "USERDEF4", "USERDEF5" };
            using (SqlConnection conn = new SqlConnection(_ConnectionString))
            {
                string Sqlquery = " " +
                "SELECT  FIELD_NAME,USER_DEFINED_FIELD_NAME " +
                "FROM FIELD_DEFINITIONS " +
                " WHERE (TABLE_NAME = 'CLIENTS') " +
                " AND ( (USER_DEFINED_FIELD_NAME LIKE '%phone%' OR USER_DEFINED_FIELD_NAME LIKE '%cell%' OR USER_DEFINED_FIELD_NAME LIKE '%fax%') " +
                " OR  (FIELD_NAME like '%phone%' or FIELD_NAME like '%fax%' or FIELD_NAME like '%cell%') ) ORDER BY FIELD_NAME DESC";
                conn.Open();
                using (SqlCommand cmd = new())
                {
                    cmd.CommandText = Sqlquery;
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = conn;
                    using SqlDataReader sdr = cmd.ExecuteReader();
                    var iFIELD_NAME = sdr.GetOrdinal("FIELD_NAME");
                    var iUSER_DEFINED_FIELD_NAME = sdr.GetOrdinal("USER_DEFINED_FIELD_NAME");
                    while (sdr.Read())
                    {
                        // GetString throws if either column is NULL, which fails the whole sync;
                        // Item3 starts empty until the loop below assigns it.
                        Mapping.Add(new Tuple<string, string, string>(sdr.GetString(iFIELD_NAME), sdr.GetString(iUSER_DEFINED_FIELD_NAME), ""));
                    }
                }
                conn.Close();
            }

            //---------------------------Map the fields - Start
            //Priority 1: check whether any field contains the word Home or Work
            //Priority 2: Assign field name as USERDEF1..USERDEF5
            for (int i = 0; i < Mapping.Count; i++)
            {
                if (Mapping[i].Item1.ToLower().Contains("home")
                    || Mapping[i].Item2.ToLower().Contains("home"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "HomePhone");
                }
                else if (Mapping[i].Item1.ToLower().Contains("spouse")
                    || Mapping[i].Item2.ToLower().Contains("spouse"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "CellPhone2");
                }
                else if (Mapping[i].Item1.ToLower().Contains("work")
                    || Mapping[i].Item2.ToLower().Contains("work"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "WorkPhone");
                }
                else if (Mapping[i].Item1.ToLower().Contains("cell")
                    || Mapping[i].Item2.ToLower().Contains("cell"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "CellPhone");
                }
                else if (Mapping[i].Item1.ToLower().Contains("fax")
                    || Mapping[i].Item2.ToLower().Contains("fax"))
                {
                    Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, "FaxNo");
                }
                else
                {
                    // Checks Item3 of every entry, including those already assigned in this loop,
                    // so the third unmatched field gets USERDEF3. After five such fields, Item3
                    // stays "" and the column is read but never stored.
                    var selectedMapCol = availableMapCols.Where(c => !Mapping.Any(m => m.Item3 == c)).FirstOrDefault();
                    if (!string.IsNullOrEmpty(selectedMapCol))
                    {
                        Mapping[i] = new Tuple<string, string, string>(Mapping[i].Item1, Mapping[i].Item2, selectedMapCol);
                    }
                }
            }

            //---------------------------Map the fields - End
            return Mapping;
        }
        /// <summary>
        /// For each mapping, reads the row's column, cuts the value at the first "ext" in any case,
        /// formats it as a US number, and stores the result in the property named by Item3. DBNull
        /// values become "" through ToString before formatting.
        /// </summary>
        private void UpdateClientContactDetails(PhoneClient client, DataRow drTemp)
        {
            foreach (var subItem in impromedColumnMappings)
            {
                string formatNumber = "";
                if (!string.IsNullOrEmpty(subItem.Item1))
                {
                    var phone = drTemp[subItem.Item1].ToString();
                    if (phone.ToLower().Contains("ext"))
                    {
                        try
                        {
                            // Keeps only the text before "ext", so "555-1234 ext 12" becomes
                            // "555-1234 " with its trailing space.
                            phone = phone.Substring(0, phone.IndexOf("ext", StringComparison.OrdinalIgnoreCase));
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("error Client ID: " + client.ClientId +"\nNumber: "+ phone);

                        }

                    }
                    // Whatever FormatNumber returns is stored as is; an empty column name leaves
                    // formatNumber as "".
                    formatNumber = PhoneNumberUtils.FormatNumber(phone, "US");
                }
                if (subItem.Item3 == "HomePhone")
                {
                    client.HomePhone = formatNumber;
                }
                else if (subItem.Item3 == "CellPhone2")
                {
                    client.CellPhone2 = formatNumber;
                }
                else if (subItem.Item3 == "WorkPhone")
                {
                    client.WorkPhone = formatNumber;
                }
                else if (subItem.Item3 == "CellPhone")
                {
                    client.CellPhone = formatNumber;
                }
                else if (subItem.Item3 == "FaxNo")
                {
                    client.FaxNo = formatNumber;
                }
                else if (subItem.Item3 == "USERDEF1")
                {
                    client.USERDEF1 = formatNumber;
                }
                else if (subItem.Item3 == "USERDEF2")
                {
                    client.USERDEF2 = formatNumber;
                }
                else if (subItem.Item3 == "USERDEF3")
                {
                    client.USERDEF3 = formatNumber;
                }
                else if (subItem.Item3 == "USERDEF4")
                {
                    client.USERDEF4 = formatNumber;
                }
                else if (subItem.Item3 == "USERDEF5")
                {
                    client.USERDEF5 = formatNumber;
                }
            }
        }

    }
}
