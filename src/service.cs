/*
 * Exposes an ASP.NET web service through which analyser interface clients authenticate, fetch
 * machine settings and test mappings, look up sample orders and patient details, and post results,
 * quality-control values and raw instrument data to SQL Server. Most web methods open their own
 * SqlConnection from the configured cStr, run one stored procedure or query, and return a DataSet,
 * a row count or a status string, turning any exception into null, 0 or an error string. A second,
 * private path works through instance fields. DsMapping must be loaded by the private
 * DataSetMappFill, and ds_pre must already hold a sample and its tests. db_update then chains
 * ds_fill, ds_results_fill, database_update and database_update0 to convert and store the results.
 * ord_val builds per-machine order code strings from the same DsMapping table, and logging goes
 * through a WebServiceLogTracker instance and the local ErrorLog file appender.
 */
using System;
using System.IO.Ports;

using System.Linq;
using System.Timers;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;

/// <summary>
/// WebService makes the class an ASP.NET web service; each public method tagged WebMethod below
/// becomes a callable operation.
/// </summary>
[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Shared logger used by most methods; despite the method name ErrorLog it records routine
    /// trace entries as well as exceptions.
    /// </summary>
    WebServiceLogTracker TraceLogU = new WebServiceLogTracker();
    /// <summary>
    /// Static, so it is resolved once per application domain; the field initializers below and
    /// ErrorLog build the local log folder from it.
    /// </summary>
    public static string LogPath = AppDomain.CurrentDomain.BaseDirectory;
    string LogPat = LogPath;
    string extnsn = ".txt";
    string TOTALDATA = "", strphoniex = "";
    public string cStr;
    private int cStrId;
    string strControlPath = "", strcobaseposition = "";
    /// <summary>
    /// Working set for the private result pipeline: ds_fill loads the sample's ordered parameters
    /// into it, ds_results_fill writes converted results into its added columns, and db_update
    /// sends each row to the database.
    /// </summary>
    DataSet ds = new DataSet();
    /// <summary>
    /// Read but not filled in the code here. db_update and ds_fill expect table 0 with the sample
    /// number in row 0, column 0, and columns barcode, testnam and testres. They also expect a
    /// table named tests with testnam, testres and the three comment columns.
    /// </summary>
    DataSet ds_pre = new DataSet();
    DataSet ds_prebact = new DataSet();
    DataSet ds_bact = new DataSet();
    /// <summary>
    /// Counts rows that database_update wrote; db_update uses a positive count to trigger
    /// database_update0, and both db_update and database_update0 set it back to 0.
    /// </summary>
    int res_count;
    /// <summary>
    /// bill_no is trimmed by db_update and null-checked by database_update0; ds_fill and
    /// database_update take parameters of the same name that hide this field.
    /// </summary>
    string bill_no, AdvMsg1;
    /// <summary>
    /// Both values are fixed when the instance is created; ErrorLog declares locals with the same
    /// names, so its file name follows the date at each write rather than these values.
    /// </summary>
    string strErrorPath = LogPath + "LogDataI\\";
    string strFILELOG = DateTime.Now.ToString("dd-MMM-yyyy");
    /// <summary>
    /// Sent as the rack position by database_update; the public InsertResultlabbarcd takes its own
    /// TotalPR argument instead.
    /// </summary>
    string TotalPR;
    string ORDER_COMMENT;

    public string vestestcode;
    public string vesresult;

    public string TESTCODE_VESC;
    public string result_VESC;
    public string str_test_VESC;
    /// <summary>
    /// Mapping rows for one analyser, loaded by the private DataSetMappFill; ds_results_fill
    /// filters it by ANA_PARAM_CODE and ord_val by HIMS_PARAM_CODE, so it must be loaded before
    /// either runs.
    /// </summary>
    public DataTable DsMapping;

    /// <summary>
    /// Receives the order code string that ord_val builds, stored by lprs_update.
    /// </summary>
    string HostCodeS;
    string TotalHostCodeS;
    /// <summary>
    /// Controls table searched by Control_Name_Exists through its LOT_NO and LOT_DESC columns.
    /// </summary>
    DataTable DtControls = new DataTable();

    string ControlDataPath;
    /// <summary>
    /// Barcode that ord_val uses when it registers tests; it is read there rather than passed as an
    /// argument.
    /// </summary>
    string glb_barcode;
    string str_control;
    /// <summary>
    /// Field initializers run before the constructor body, so a failure reading this key is not
    /// covered by the constructor's try block. MachineRawData builds result file names from this
    /// value.
    /// </summary>
    string ResultPath = ConfigurationManager.AppSettings["ResultPath"].ToString();

    /// <summary>
    /// Loads the connection string used by every database call and the WEBCONFIGSETTING row id read
    /// by getConnString. A missing key or a non-integer cStrId is logged and construction
    /// continues.
    /// </summary>
    public Service()
    {
        try
        {
            cStr = ConfigurationManager.AppSettings["cStr"].ToString();
            // Parsed after cStr is set, so a bad cStrId still leaves the connection string in
            // place and cStrId at its default of 0.
            cStrId = Convert.ToInt32(ConfigurationManager.AppSettings["cStrId"].ToString());
        }
        catch (Exception e)
        {
            ErrorLog("Error Service() ", e.ToString());
        }
    }

    public String _SubString2;

    public String SubString2
    {
        get { return _SubString2; }
        set { _SubString2 = value; }
    }

    public String _SubString1;

    public String SubString1
    {
        get { return _SubString1; }
        set { _SubString1 = value; }
    }

    /// <summary>
    /// Hands out a connection string only after validate confirms that the machine serial number
    /// maps to the given machine id. A mismatch, failed lookup or exception yields the literal
    /// Invalid Request, while a missing WEBCONFIGSETTING row yields an empty string. Example: if
    /// serial 5 has MACHINE_ID A1, then _macID A1 returns the stored VALUE and A2 returns Invalid
    /// Request.
    /// </summary>
    [WebMethod]
    public string SqlConnectionString(int _mchID, string _macID)
    {
        string ConnString = string.Empty;
        try
        {
            if (validate(_mchID, _macID))
            {
                ConnString = getConnString();
                // Only the fact that a string was returned is logged, not its value.
                TraceLogU.ErrorLog("SqlConnectionString : ", "connection string returned");
            }

            else
            {
                ConnString = "Invalid Request";
            }
        }

        catch(Exception e)
        {
            ConnString = "Invalid Request";
            TraceLogU.ErrorLog("Error SqlConnectionString :  ", e.ToString());
        }

        return ConnString;
    }

    /// <summary>
    /// Runs PR_GET_MACHINE_PROPERTIES for the serial number and compares only the MACHINE_ID of the
    /// first returned row with _macID by exact string equality; no rows or any exception mean
    /// false.
    /// </summary>
    private bool validate(int _mchID, string _macID)
    {
        TraceLogU.ErrorLog("validate : ", "validate");
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter da = null;
        DataTable dt = null;
        bool bvalidate = false;
        try
        {
            con = new SqlConnection(cStr);
            // The same procedure backs machine_Settings, which returns the rows instead of
            // checking them.
            cmd = new SqlCommand("PR_GET_MACHINE_PROPERTIES", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_SNO", _mchID);
            dt = new DataTable();
            da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            if (dt != null)
            {
                // Rows.Count is tested first so an empty result never indexes row 0.
                if (dt.Rows.Count > 0 && dt.Rows[0]["MACHINE_ID"].ToString() == _macID)
                {
                    bvalidate = true;
                }
                else
                {
                    bvalidate = false;
                }
            }
            else
            {
                bvalidate = false;
            }
        }
        catch (Exception e)
        {
            bvalidate = false;
            TraceLogU.ErrorLog("Error validate :  ", e.ToString());
        }
        finally
        {
            // Nulling the locals only drops references; the adapter opened and closed the
            // connection itself inside Fill.
            con = null;
            cmd = null;
            da = null;
            dt = null;
        }
        return bvalidate;
    }

    /// <summary>
    /// Reads the VALUE column of the first WEBCONFIGSETTING row whose WEB_ID equals cStrId from the
    /// constructor; returns an empty string when there is no row or the query throws.
    /// </summary>
    private string getConnString()
    {
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter da = null;
        DataTable dt = null;
        string connString = string.Empty;
        TraceLogU.ErrorLog("getConnString : ", "getConnString");
        try
        {
            con = new SqlConnection(cStr);
            // The id is appended as text; it is the int parsed in the constructor, or 0 if that
            // parse failed.
            cmd = new SqlCommand("SELECT * FROM WEBCONFIGSETTING WHERE WEB_ID=" + cStrId, con);
            cmd.CommandType = CommandType.Text;
            dt = new DataTable();
            da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    connString = dt.Rows[0]["VALUE"].ToString();
                }
                else
                {
                    connString = string.Empty;
                }
            }
            else
            {
                connString = string.Empty;
            }
        }
        catch (Exception e)
        {
            connString = string.Empty;
            TraceLogU.ErrorLog("Error getConnString :  ", e.ToString());
        }
        finally
        {
            con = null;
            cmd = null;
            da = null;
            dt = null;
        }

        return connString;
    }

    /// <summary>
    /// Returns every result set of PR_GET_MACHINE_PROPERTIES for the serial number, or null on any
    /// exception.
    /// </summary>
    [WebMethod]
    public DataSet machine_Settings(int SNO)
    {
        TraceLogU.ErrorLog("machine_Settings : ", SNO.ToString());
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter da = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_GET_MACHINE_PROPERTIES", con);
            cmd.Connection = con;
            // Because the connection is opened explicitly, Fill leaves it open and the finally
            // block closes it.
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@ip_sno", SNO);
            DataSet ds = new DataSet();
            da = new SqlDataAdapter(cmd);
            da.Fill(ds);
            // Reading Tables[0] makes a call that returns no result set throw into the catch, so a
            // non-null return has at least one table.
            int count = ds.Tables[0].Rows.Count;
            return ds;

        }
        catch (Exception e1)
        {
            TraceLogU.ErrorLog("Error machine_Settings :  ", e1.ToString());
            return null;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
            da = null;
        }
    }


    /// <summary>
    /// Authenticates a user on a machine through SE.PR_GET_VALIDATE_USER_LOGIN_MACHINE. An empty
    /// return message means success, and the session id comes from the output parameter. Any
    /// message leaves session at 1 and is handed back in msg. The return value equals session on
    /// both of these paths. On an exception it is 0 while session is 1 and msg is empty, so callers
    /// must check the return value and not only session.
    /// </summary>
    [WebMethod]
    public int getSessionid(string usrid, string passwrd, string machine, string version, out int session, out string msg)
    {

       
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter da = null;
        DataSet ds = null;
        int i = 0;
        // The password is written to the trace as asterisks; only user, machine and version appear
        // in clear.
        TraceLogU.ErrorLog("getSessionid : ", usrid + "," + "****" + "," + machine + "," + version);
        try
        {

            con = new SqlConnection(cStr);
            cmd = new SqlCommand("SE.PR_GET_VALIDATE_USER_LOGIN_MACHINE", con);
            cmd.CommandType = CommandType.StoredProcedure;
            con.Open();

            cmd.Parameters.AddWithValue("@IP_USER_NAME", usrid);
            cmd.Parameters.AddWithValue("@IP_PASSWORD", passwrd);
            cmd.Parameters.AddWithValue("@IP_MACHINE", machine);
            cmd.Parameters.AddWithValue("@IP_VERSION", version);

            cmd.Parameters.Add("@OP_RETURN_MSG", SqlDbType.VarChar, 100).Direction = ParameterDirection.Output;
            // The session id arrives as VarChar and is parsed with Convert.ToInt32 below; a
            // non-numeric value throws and is handled by the catch.
            cmd.Parameters.Add("@OP_SESSION_ID", SqlDbType.VarChar, 64).Direction = ParameterDirection.Output;

            ds = new DataSet();
            da = new SqlDataAdapter(cmd);
            da.Fill(ds);
            // Output parameter values are available only after the result sets have been consumed,
            // which Fill has done by this point.
            msg = cmd.Parameters["@OP_RETURN_MSG"].Value.ToString();
            if (msg == "")
            {
                session = Convert.ToInt32(cmd.Parameters["@OP_SESSION_ID"].Value);
            }
            else
            {
                session = 1;
            }
            return session;

        }
        catch (Exception e1)
        {
            session = 1;
            msg = string.Empty;
            ds = null;
            TraceLogU.ErrorLog("Error getSessionid :  ", e1.ToString());
            return i;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
            da = null;
        }
    }


    /// <summary>
    /// Resolves a session id into group, organisation, location and user ids plus a record status
    /// through PR_GET_SESSION_DET_MACHINE. Returns 1 with the outputs filled. If anything throws,
    /// including converting an output that came back empty, it returns 0 with all ids at 0 and rec
    /// empty.
    /// </summary>
    [WebMethod]
    public int getall_ids(int Session, out int grp, out int org, out int loc, out int usr, out string rec)
    {
        SqlConnection con = null;
        SqlCommand cmd = null;
        int i = 0;
        TraceLogU.ErrorLog("getall_ids : ", Session.ToString());
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_GET_SESSION_DET_MACHINE", con);
            cmd.Connection = con;
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.AddWithValue("@IP_SESSION_ID", Session);

            cmd.Parameters.Add("@OP_GRP_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Output;
            cmd.Parameters.Add("@OP_ORG_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Output;
            cmd.Parameters.Add("@OP_LOC_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Output;
            cmd.Parameters.Add("@OP_USER_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Output;
            cmd.Parameters.Add("@OP_RECORD_STATUS", SqlDbType.Char, 100).Direction = ParameterDirection.Output;
            con.Open();
            // ExecuteNonQuery suffices because only output parameters are read, and their values
            // are set once it returns.
            cmd.ExecuteNonQuery();

            grp = Convert.ToInt32(cmd.Parameters["@OP_GRP_ID"].Value);
            org = Convert.ToInt32(cmd.Parameters["@OP_ORG_ID"].Value);
            loc = Convert.ToInt32(cmd.Parameters["@OP_LOC_ID"].Value);
            usr = Convert.ToInt32(cmd.Parameters["@OP_USER_ID"].Value);
            rec = cmd.Parameters["@OP_RECORD_STATUS"].Value.ToString();
            i = 1;
            // Closing here and again in finally is harmless, since Close on a closed connection
            // does nothing.
            con.Close();

            return i;
        }
        catch (Exception e)
        {
            i = 0;
            grp = 0;
            org = 0;
            loc = 0;
            usr = 0;
            rec = string.Empty;
            TraceLogU.ErrorLog("Error getall_ids :  ", e.ToString());
            return i;

        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
        }
    }

    [WebMethod]
    public int InsertResultlabbarcd(string bill_no, string patient_name,
        string servicecd, string servicedesc, string paramdesc, string paramcd, string reftype,
        string formatcd, string result_value, string machine, string order_comment, string patient_comment,
        string result_comment, string REG_BILL_NO, string SERVICE_ID, string REG_BILL_ID, int Session_id,string TotalPR)
    {
        // bill_no.ToString() runs before the try, so a null barcode surfaces as a service fault
        // rather than a 0 return.
        TraceLogU.ErrorLog("InsertResultlabbarcd : ", bill_no.ToString());
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        try
        {
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_INS_UPD_LABCD", Conn);
            Cmd.Connection = Conn;
            Cmd.CommandType = CommandType.StoredProcedure;
            // Only the barcode is trimmed; the other text values reach the procedure unchanged.
            Cmd.Parameters.AddWithValue("@IP_BARCD", bill_no.Trim());
            Cmd.Parameters.AddWithValue("@IP_PATIENT_NAME", patient_name);
            Cmd.Parameters.AddWithValue("@IP_SERVICE_CD", servicecd);
            Cmd.Parameters.AddWithValue("@IP_SERVICE_DESC", servicedesc);
            Cmd.Parameters.AddWithValue("@IP_PARAM_DESC", paramdesc);
            Cmd.Parameters.AddWithValue("@IP_PARAM_CD", paramcd);
            Cmd.Parameters.AddWithValue("@IP_REF_TYPE", reftype);
            Cmd.Parameters.AddWithValue("@IP_RESULT_VALUE", result_value);
            Cmd.Parameters.AddWithValue("@IP_MACHINE", machine);
            Cmd.Parameters.AddWithValue("@IP_FROMAT_CD", formatcd);
            Cmd.Parameters.AddWithValue("@IP_SESSION_ID", Session_id);
            Cmd.Parameters.AddWithValue("@IP_POS_RACK", TotalPR);
            Cmd.Parameters.AddWithValue("@IP_MACHINE_DONE", machine);
            Cmd.Parameters.AddWithValue("@IP_ORDER_COMMENT", order_comment);
            Cmd.Parameters.AddWithValue("@IP_PATIENT_COMMENT", patient_comment);
            Cmd.Parameters.AddWithValue("@IP_RESULT_COMMENT", result_comment);
            Conn.Open();
            return Cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
        }
    }

    /// <summary>
    /// Calls PR_INS_LABCD1 for a barcode; database_update0 makes the same call with Status 1 and
    /// session 1. Returns the affected row count, or 0 on an exception. As with the method above, a
    /// null barcd throws in the trace call before the try.
    /// </summary>
    [WebMethod]
    public int InsertResultlabbarcd1(string barcd, string reftype, int Status, string machineid, int Session_id)
    {
        TraceLogU.ErrorLog("InsertResultlabbarcd1 : ", barcd.ToString());
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        try
        {
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_INS_LABCD1", Conn);
            Cmd.Connection = Conn;
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.Add("@IP_BARCD", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_BARCD"].Value = barcd.Trim();
            Cmd.Parameters.Add("@IP_MACHINE", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_MACHINE"].Value = machineid.Trim();
            Cmd.Parameters.Add("@IP_LIS_BARCD_BCD_TST", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            // The integer Status travels through a VarChar(15) parameter, so it reaches the
            // procedure as its decimal text.
            Cmd.Parameters["@IP_LIS_BARCD_BCD_TST"].Value = Status;
            Cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_SESSION_ID"].Value = Session_id;
            Cmd.Parameters.Add("@IP_REF_TYPE", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_REF_TYPE"].Value = reftype;
            Conn.Open();
            return Cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
        }
    }

    /// <summary>
    /// Fetches the ordered assay and specimen details for a collection number with flag R for the
    /// analyser and session, or null on any exception. ds_fill runs the same procedure with session
    /// 1 to fill the ds field.
    /// </summary>
    [WebMethod]
    public DataSet GetBarcodeDetails(string Barcd, string Machine_ID,int Session_id)
    {
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            TraceLogU.ErrorLog("GetBarcodeDetails : ", Barcd + "," + Machine_ID);
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_GET_ASSAY_SPEC_COL_DET", Conn);
            Cmd.Connection = Conn;
            Conn.Open();
            Cmd.CommandType = CommandType.StoredProcedure;
            // Input values longer than the declared sizes, 15 for the collection number and 50 for
            // the analyser, are cut to those sizes when SqlClient sends them.
            Cmd.Parameters.Add("@IP_COLLECTION_NO", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_COLLECTION_NO"].Value = Barcd.Trim();
            Cmd.Parameters.Add("@IP_FLAG", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_FLAG"].Value = "R";
            Cmd.Parameters.Add("@IP_ANALYSERID", SqlDbType.VarChar, 50).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_ANALYSERID"].Value = Machine_ID.ToString();
            Cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_SESSION_ID"].Value = Session_id;
            Adp = new SqlDataAdapter(Cmd);
            DataSet ds1 = new DataSet();
            Adp.Fill(ds1);
            return ds1;

        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
            Adp = null;
        }

    }


    /// <summary>
    /// Bidirectional lookup: same inputs plus the processing lab id, flag B and the _BI_WEBSERVICE
    /// procedure. aces_fill uses a _BI_LAB procedure with the same parameters and session 1.
    /// </summary>
    [WebMethod]
    public DataSet GetBarcodeDetails_BiDirection(string Barcd, string Machine_ID, int Session_id,int ProcessingLabId)
    {
        TraceLogU.ErrorLog("GetBarcodeDetails_BiDirection : ",Barcd+","+Machine_ID);
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_GET_ASSAY_SPEC_COL_DET_BI_WEBSERVICE", Conn);
            Cmd.Connection = Conn;
            Conn.Open();
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.Add("@IP_COLLECTION_NO", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_COLLECTION_NO"].Value = Barcd.Trim();
            Cmd.Parameters.Add("@IP_FLAG", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_FLAG"].Value = "B";
            Cmd.Parameters.Add("@IP_ANALYSERID", SqlDbType.VarChar, 50).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_ANALYSERID"].Value = Machine_ID.ToString();
            Cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_SESSION_ID"].Value = Session_id;
            Cmd.Parameters.Add("@IP_LabProcess_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_LabProcess_ID"].Value = ProcessingLabId;
            Adp = new SqlDataAdapter(Cmd);
            DataSet ds1 = new DataSet();
            Adp.Fill(ds1);
            return ds1;

        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
            Adp = null;
        }

    }

    /// <summary>
    /// Returns all mapping rows for an analyser and session from PR_GETALL_LIS_MAPPINGM1, or null
    /// on error. The private overload of the same name stores table 0 of this procedure in
    /// DsMapping instead of returning it.
    /// </summary>
    [WebMethod]
    public DataSet DataSetMappFill(int Session_id,string machineid)
    {
        TraceLogU.ErrorLog("DataSetMappFill : ", machineid);
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_GETALL_LIS_MAPPINGM1", Conn);
            Cmd.Connection = Conn;
            Conn.Open();
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.Add("@IP_MACHINE_ID", SqlDbType.VarChar, 120).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_MACHINE_ID"].Value = machineid.Trim();

            Cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_SESSION_ID"].Value = Session_id;

            Adp = new SqlDataAdapter(Cmd);
            DataSet ds1 = new DataSet();
            Adp.Fill(ds1);
            return ds1;
        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
            Adp = null;
        }

    }

    /// <summary>
    /// Returns sub-lot rows for an analyser; the session id is sent through a VarChar(15)
    /// parameter, so its int value is converted to text.
    /// </summary>
    [WebMethod]
    public DataSet GetControlLot(int Session_id, string machineid)
    {
        TraceLogU.ErrorLog("GetControlLot : ", machineid);
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_GET_SUB_LOTS", Conn);
            Cmd.Connection = Conn;
            Conn.Open();
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.Add("@IP_ANALYSER_ID", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_ANALYSER_ID"].Value = machineid.Trim();
            Cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_SESSION_ID"].Value = Session_id;
            Adp = new SqlDataAdapter(Cmd);
            DataSet ds1 = new DataSet();
            Adp.Fill(ds1);
            return ds1;
        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
            Adp = null;
        }

    }

    /// <summary>
    /// Returns the count column of the first row from PR_GET_LAB_BARCD_COUNT, or 0 when there is no
    /// row or anything fails, so a 0 does not tell an empty result from an error.
    /// </summary>
    [WebMethod]
    public int Getlabbarcdcount(string barcd, string machineid,int Session)
    {
        TraceLogU.ErrorLog("Getlabbarcdcount : ", barcd + "," + machineid);
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_GET_LAB_BARCD_COUNT", Conn);
            Cmd.Connection = Conn;
            Conn.Open();
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.Add("@IP_BARCD", SqlDbType.VarChar, 200).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_BARCD"].Value = barcd.Trim();
            Cmd.Parameters.Add("@IP_MACHINE_ID", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_MACHINE_ID"].Value = machineid.Trim();
            Cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_SESSION_ID"].Value = Session;
            Adp = new SqlDataAdapter(Cmd);
            DataSet ds1 = new DataSet();
            Adp.Fill(ds1);
            // Tables[0] throws if the procedure returns no result set, which also ends in the
            // catch's 0.
            if (ds1.Tables[0].Rows.Count > 0)
            {
                return Convert.ToInt32(ds1.Tables[0].Rows[0]["count"]);
            }
            else
            {
                return 0;
            }

        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
            Adp = null;
        }

    }

    /// <summary>
    /// Steps through an analyser's mappings by passing the previous serial number, as text, to
    /// SE_LIS_MAPPINGM_NEXT; returns null on error.
    /// </summary>
    [WebMethod]
    public DataSet DisplayValuesMpping(int PrevRecord,string machineid)
    {
        TraceLogU.ErrorLog("DisplayValuesMpping : ", machineid);
        SqlConnection con = null;
        SqlCommand Cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            con = new SqlConnection(cStr);
            Cmd = new SqlCommand("SE_LIS_MAPPINGM_NEXT", con);
            Cmd.Connection = con;
            con.Open();
            Cmd.CommandType = CommandType.StoredProcedure;
            // AddWithValue with a string infers a text parameter type, so the procedure receives
            // PrevRecord as text, not as an int.
            Cmd.Parameters.AddWithValue("@sno", PrevRecord.ToString());
            Cmd.Parameters.AddWithValue("@analyser_id", machineid);
            Adp = new SqlDataAdapter(Cmd);
            DataSet ds2 = new DataSet();
            Adp.Fill(ds2);
            return ds2;
        }
        catch (Exception e1)
        {
            return null;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            Cmd = null;
            Adp = null;
        }
    }

    /// <summary>
    /// Returns the first column of the first row from COUNT_LIS_MAPPINGM for the analyser, or 0 if
    /// the procedure returns no row or throws.
    /// </summary>
    [WebMethod]
    public int Addnewvalue(string machineid) 
    {
        TraceLogU.ErrorLog("Addnewvalue : ", machineid);
        SqlConnection con = null;
        SqlCommand Cmd = null;
        try
        {
            con = new SqlConnection(cStr);
            Cmd = new SqlCommand("COUNT_LIS_MAPPINGM", con);
            Cmd.Connection = con;
            con.Open();
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.AddWithValue("@analyser_id", machineid);
            SqlDataReader reader = Cmd.ExecuteReader();
            if (reader.Read())
            {
                return Convert.ToInt32(reader[0]);
            }
            else
            {
                return 0;
            }

        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            Cmd = null;
        }
    }

    /// <summary>
    /// Inserts or updates one mapping row for an analyser through PR_INS_UPD_MAPPING with the form
    /// values as given. Returns the affected row count, or 0 on an exception. It logs through the
    /// local ErrorLog file appender rather than TraceLogU.
    /// </summary>
    [WebMethod]
    public int InsertMapping(string _machine_id, String txt_testID, String txt_Machine_Code,
        string txt_machine_testname, string txt_hims_testcode, string cmb_dil_Factor,
        string cmb_decimals, string chkFixstus, string richtxt_Fixed_value,
        String chkFormulastus, string chktststus, string chkresstus, int Session_id)
    {
        ErrorLog("InsertMapping : ", "InsertMapping");
        SqlConnection con = null;
        SqlCommand Cmd = null;
        int i = 0;
        try
        {
            con = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_INS_UPD_MAPPING", con);
            Cmd.Connection = con;
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.AddWithValue("@IP_ANALYSER_ID", _machine_id);
            Cmd.Parameters.AddWithValue("@IP_SNO", txt_testID);
            Cmd.Parameters.AddWithValue("@IP_ANA_PARAM_CODE", txt_Machine_Code);
            Cmd.Parameters.AddWithValue("@IP_ANA_PARAM_NAME", txt_machine_testname);
            Cmd.Parameters.AddWithValue("@IP_HIMS_PARAM_CODE", txt_hims_testcode);
            Cmd.Parameters.AddWithValue("@IP_DILUTION_FACTOR", cmb_dil_Factor);
            if (cmb_decimals == "none")
            {
                Cmd.Parameters.AddWithValue("@IP_DECIMAL_PLACES", "none");

            }
            else
            {
                Cmd.Parameters.AddWithValue("@IP_DECIMAL_PLACES", cmb_decimals);
            }
            Cmd.Parameters.AddWithValue("@IP_FIXED_STATUS", chkFixstus);
            Cmd.Parameters.AddWithValue("@IP_FIXED_VALUE", richtxt_Fixed_value);
            Cmd.Parameters.AddWithValue("@IP_FORMULA_STATUS", chkFormulastus);
            Cmd.Parameters.AddWithValue("@IP_TEST_STATUS", chktststus);
            Cmd.Parameters.AddWithValue("@IP_RESULT_STATUS", chkresstus);
            Cmd.Parameters.AddWithValue("@IP_SESSION_ID", Session_id);

            con.Open();
            i = Cmd.ExecuteNonQuery();
            return i;
        }
        catch (Exception e1)
        {
            return 0;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            Cmd = null;
        }
    }


    /// <summary>
    /// Records a result that could not be matched to an order through PR_INS_LIS_LAB_ERROR_RESULTS.
    /// Only billno, reftype, result, macparamcd and machine_id are sent, and macparamcd fills both
    /// the parameter code and the machine code. The patient, service, format and rack parameters
    /// are given null. ds_fill calls this with reftype 2 for every test of a sample that returned
    /// no order rows. Returns the affected row count, or 0.
    /// </summary>
    [WebMethod]
    public int LIS_LAB_ERROR_RESULTS(string billno, string PatineName,
        string paramcd, string servicecd, int reftype, string result, string macparamcd,string machine_id)
    {
        TraceLogU.ErrorLog("LIS_LAB_ERROR_RESULTS : ", "LIS_LAB_ERROR_RESULTS");
        SqlConnection con = null;
        SqlCommand Cmd = null;
        int i = 0;
        try
        {
            con = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_INS_LIS_LAB_ERROR_RESULTS", con);
            Cmd.Connection = con;
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.AddWithValue("@IP_BARCD", billno);
            Cmd.Parameters.AddWithValue("@IP_PATIENT_NAME", null);
            Cmd.Parameters.AddWithValue("@IP_SERVICE_CD", null);
            Cmd.Parameters.AddWithValue("@IP_SERVICE_DESC", null);
            Cmd.Parameters.AddWithValue("@IP_PARAM_DESC", null);
            Cmd.Parameters.AddWithValue("@IP_PARAM_CD", macparamcd);
            Cmd.Parameters.AddWithValue("@IP_REF_TYPE", reftype);
            Cmd.Parameters.AddWithValue("@IP_RESULT_VALUE", result);
            Cmd.Parameters.AddWithValue("@IP_MACHINE", machine_id.ToString());
            Cmd.Parameters.AddWithValue("@IP_FROMAT_CD", null);
            Cmd.Parameters.AddWithValue("@IP_POS_RACK", null);
            Cmd.Parameters.AddWithValue("@IP_MACHINECD", macparamcd);
            con.Open();
            i = Cmd.ExecuteNonQuery();
            return i;
        }
        catch
        {
            return 0;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            Cmd = null;
        }
    }

    /// <summary>
    /// Stores a sample program text for a barcode on an analyser; the session id is converted to a
    /// string before it is sent.
    /// </summary>
    [WebMethod]
    public int InsertSamplePrgm(string barcode, string updsampleprm, string machineid, int Session_id)
    {
        TraceLogU.ErrorLog("InsertSamplePrgm : ", "InsertSamplePrgm");
        SqlConnection conn = null;
        SqlCommand cmd = null;
        try
        {
            conn = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_lis_sampleprogram", conn);
            cmd.Connection = conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_ANALYSERID", machineid.ToString());
            cmd.Parameters.AddWithValue("@IP_BARCODE", barcode.ToString());
            cmd.Parameters.AddWithValue("@IP_SAMPLE_PROGRAM", updsampleprm.ToString());
            cmd.Parameters.AddWithValue("@IP_SESSION_ID", Session_id.ToString());
            conn.Open();
            int row_count = cmd.ExecuteNonQuery();
            conn.Close();
            return row_count;
        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (conn != null)
            {
                conn.Close();
            }
            conn = null;
            cmd = null;
        }
    }


    /// <summary>
    /// Stores one received record with its barcode and record type through PR_INS_MACHINEDATA;
    /// nothing is returned, so failures show only in the log.
    /// </summary>
    [WebMethod]
    public void rawdata(string recive, string barcode, string machineid, string recordtype)
    {
        TraceLogU.ErrorLog("rawdata : ", "rawdata");
        SqlConnection Conn = null;
        SqlCommand cmd = null;
        try
        {
            Conn = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_MACHINEDATA", Conn);
            cmd.Connection = Conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_MACHINE", machineid);
            cmd.Parameters.AddWithValue("@IP_BARCODE", barcode);
            cmd.Parameters.AddWithValue("@IP_RECIVEDATA", recive);
            cmd.Parameters.AddWithValue("@IP_RECORDTYPE", recordtype);
            Conn.Open();
            cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("rawdata : ", e.ToString());
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            cmd = null;
        }

    }


    /// <summary>
    /// Returns active control names for an analyser, with group, organisation and location fixed at
    /// 1. Those literal 1 values are concatenated into the query text, while the analyser id is a
    /// bound parameter.
    /// </summary>
    [WebMethod]
    public DataSet GetAllControlnames(string Machine_ID)
    {
        TraceLogU.ErrorLog("GetAllControlnames : ", "GetAllControlnames");
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            con = new SqlConnection(cStr);
            con.Open();

            cmd = new SqlCommand("SELECT ANALYSER_ID,CONTROL_NAME,CONTROL_DESC FROM LIS_CONTROLNAMES WHERE ANALYSER_ID=@ANALYSER_ID " +
                                "AND GRP_ID='" + 1 + "' AND ORG_ID='" + 1 + "' AND LOC_ID='" + 1 + "' AND RECORD_STATUS='A'", con);
            // Machine_ID.ToString() runs inside the try, so a null id ends in the catch and the
            // method returns null.
            cmd.Parameters.AddWithValue("@ANALYSER_ID", Machine_ID.ToString());

            Adp = new SqlDataAdapter(cmd);
            DataSet dsControls = new DataSet();
            Adp.Fill(dsControls);

            return dsControls;

        }
        catch (Exception e1)
        {
            return null;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
            Adp = null;
        }

    }

    /// <summary>
    /// Returns the results stored for a barcode and session through PR_GET_BARCDSRCH0, or null on
    /// error.
    /// </summary>
    [WebMethod]
    public DataSet GetBarcode_results(string barcode,int session_id)
    {
        TraceLogU.ErrorLog("GetBarcode_results : ", "GetBarcode_results");
        SqlConnection con = null;
        SqlCommand cmd = null;
        DataSet ds = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_GET_BARCDSRCH0", con);
            cmd.CommandType = CommandType.StoredProcedure;
            // Parameters.Add with a name and an object value types each parameter from the .NET
            // value, here a string and an int.
            cmd.Parameters.Add("@IP_BARCODE", barcode);
            cmd.Parameters.Add("@IP_SESSION_ID", session_id);
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            ds = new DataSet();
            con.Open();
            da.Fill(ds);
            con.Close();
            return ds;
        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
            // Clearing the local does not change the reference already taken by the return
            // statement, so the caller still receives the filled DataSet.
            ds = null;
        }

    }

    /// <summary>
    /// Returns every component name and code. The connection is never opened explicitly;
    /// SqlDataAdapter.Fill opens a closed connection and closes it again when done.
    /// </summary>
    [WebMethod]
    public DataSet GetComponents()
    {
        TraceLogU.ErrorLog("GetComponents : ", "GetComponents");
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter da = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("select component_name,component_cd from component", con);
            da = new SqlDataAdapter(cmd);
            DataSet ds3 = new DataSet();
            da.Fill(ds3);
            return ds3;
        }
        catch (Exception e1)
        {
            return null;
        }
        finally
        {
            con = null;
            cmd = null;
            da = null;
        }
    }


    /// <summary>
    /// Adds a control name for an analyser, with the list id fixed at 1 and the session id sent as
    /// text; returns the affected row count, or 0.
    /// </summary>
    [WebMethod]
    public int InsertControlnames(string machine_id, string controlname, string control_desc, int session_id)
    {
        TraceLogU.ErrorLog("InsertControlnames : ", "InsertControlnames");
        SqlConnection con = null;
        SqlCommand cmd = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_LISCONTROLNAMES", con);
            cmd.Connection = con;
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_LIS_CONTROLNAMES_ID", 1);
            cmd.Parameters.AddWithValue("@IP_ANALYSER_ID", machine_id.ToString());
            cmd.Parameters.AddWithValue("@IP_CONTROL_NAME", controlname.ToString());
            cmd.Parameters.AddWithValue("@IP_CONTROL_DESC", control_desc.ToString());
            cmd.Parameters.AddWithValue("@IP_SESSION_ID", session_id.ToString());
            int rows = cmd.ExecuteNonQuery();
            con.Close();
            return rows;
        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
        }
    }

    /// <summary>
    /// Returns patient details for a barcode, analyser and session from proc_lis_patient_det_WEB,
    /// with barcode and analyser trimmed, or null on error.
    /// </summary>
    [WebMethod]
    public DataSet GetPatientDetails(string barcode, int session, string MachineId)
    {
        TraceLogU.ErrorLog("MethodName: GetPatientDetails(proc_lis_patient_det) : ", barcode + "session" + session + "MachineId" + MachineId);

        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter adp = null;
        try
        {
            con = new SqlConnection(cStr);
            con.Open();
            cmd = new SqlCommand("proc_lis_patient_det_WEB");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Connection = con;
            cmd.Parameters.AddWithValue("@IP_BARCODE", barcode.Trim());
            cmd.Parameters.AddWithValue("@IP_AanyserName", MachineId.Trim());
            cmd.Parameters.AddWithValue("@IP_SESSIONID", session);
            adp = new SqlDataAdapter(cmd);
            DataSet ds4 = new DataSet();
            adp.Fill(ds4);
            return ds4;
        }
        catch (Exception e1)
        {
            return null;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
            adp = null;
        }

    }

    /// <summary>
    /// Stores one quality-control value, with CONTROLNAME sent as the lot number, str_recs as the
    /// value and HIMS_PARAM_CD as the parameter code. A null argument throws in its ToString call
    /// inside the try, and the method returns 0. QCInsertdata sends the same fields with an empty
    /// analyser id and session 1.
    /// </summary>
    [WebMethod]
    public int ControldataInsertResult(string CONTROLTYPE, string CONTROLNAME,
        string str_recs, string HIMS_PARAM_CD, string _Machine_Id, int _Session_id)
    {
        TraceLogU.ErrorLog("ControldataInsertResult : ", "ControldataInsertResult");
        SqlConnection con = null;
        SqlCommand cmd = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_LISCONTROLDATA", con);
            cmd.Connection = con;
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_ANALYSER_ID", _Machine_Id.ToString());
            cmd.Parameters.AddWithValue("@IP_CONTROL_TYPE", CONTROLTYPE.ToString());
            cmd.Parameters.AddWithValue("@IP_CONTROL_LOTNO", CONTROLNAME.ToString());
            cmd.Parameters.AddWithValue("@IP_CONTROL_VALUE", str_recs.ToString());
            cmd.Parameters.AddWithValue("@IP_HIMS_PARAM_CODE", HIMS_PARAM_CD.ToString());
            cmd.Parameters.AddWithValue("@IP_SESSION_ID", _Session_id.ToString());
            int raws = cmd.ExecuteNonQuery();
            con.Close();
            return raws;
        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
        }
    }

    /// <summary>
    /// Stores one microbiology result through PR_INS_BACT_LAB_BARCD with its antibiotic,
    /// resistance, phenotype, culture and card details. Returns the affected row count, or 0 on an
    /// exception. orgname is sent as the organism code.
    /// </summary>
    [WebMethod]
    public int InsertBactResultS(string bill_no, string patient_name, string servicecd, string servicedesc, string paramdesc, string paramcd, string reftype,
        string formatcd, string result_value, string machine, string resist, string antibiotec, string organism, string phenoType,
        string phenonote, string culture, string cardnumber, string cardtype,string orgname,string cultname,int _Session_id)
    {
        TraceLogU.ErrorLog("InsertBactResultS : ", "InsertBactResultS");
        SqlConnection con = null;
        SqlCommand cmd = null;
        int raws;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_BACT_LAB_BARCD", con);
            cmd.Connection = con;
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_BARCD", bill_no);
            cmd.Parameters.AddWithValue("@IP_PATIENT_NAME", patient_name);
            cmd.Parameters.AddWithValue("@IP_SERVICE_CD", servicecd);
            cmd.Parameters.AddWithValue("@IP_SERVICE_DESC", servicedesc);
            cmd.Parameters.AddWithValue("@IP_PARAM_DESC", paramdesc);
            cmd.Parameters.AddWithValue("@IP_PARAM_CD", paramcd);
            cmd.Parameters.AddWithValue("@IP_REF_TYPE", reftype);
            cmd.Parameters.AddWithValue("@IP_RESULT_VALUE", result_value);
            cmd.Parameters.AddWithValue("@IP_MACHINE", machine);
            cmd.Parameters.AddWithValue("@IP_FROMAT_CD", formatcd);
            cmd.Parameters.AddWithValue("@IP_SESSION_ID", _Session_id);
            cmd.Parameters.AddWithValue("@IP_MACHINE_DONE", machine);
            cmd.Parameters.AddWithValue("@IP_RESIST", resist);
            cmd.Parameters.AddWithValue("@IP_PHENOTYPE", phenoType);
            cmd.Parameters.AddWithValue("@IP_PHENONOTE", phenonote);
            cmd.Parameters.AddWithValue("@IP_ANTIBIOTIC", antibiotec);
            // Culture is normalised by turning dots into spaces and then deleting all spaces; for
            // example A.B 12 becomes A B 12 and then AB12.
            cmd.Parameters.AddWithValue("@IP_CULTURE", culture.Replace('.', ' ').Replace(" ", "").Trim(' ').ToString());
            cmd.Parameters.AddWithValue("@IP_CARDNUMBER", cardnumber);
            // Card type goes through a chain that ends by removing every dot and space. For
            // example AB .24 becomes AB  24 after the first Replace and AB24 at the end.
            // InsertBactResultS0 applies the identical chain, so both calls store the same card
            // type text.
            cmd.Parameters.AddWithValue("@IP_CARDTYPE", cardtype.Replace('.', ' ').Replace(' ', ' ').Trim(' ').Replace(".", "").Replace(" ", ""));
            cmd.Parameters.AddWithValue("@IP_ORGANISMCD", orgname);
            raws = cmd.ExecuteNonQuery();
            return raws;
        }
        catch (Exception e)
        {
            raws = 0;
            return raws;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
        }
    }

    /// <summary>
    /// Sends a microbiology barcode, analyser, card number and normalised card type with the
    /// reference type and session to PR_INS_BACT_LAB_BARCD1; returns the affected row count, or 0.
    /// </summary>
    [WebMethod]
    public int InsertBactResultS0 (string billno, string reftype , string machine,string cardnumber,
        string cardtype,int _Session_id)
    {
        TraceLogU.ErrorLog("InsertBactResultS0 : ", "InsertBactResultS0");
        SqlConnection con = null;
        SqlCommand cmd = null;
        int raws;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_BACT_LAB_BARCD1", con);
            cmd.Connection = con;
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            // billno.ToString() is inside the try, so a null barcode returns 0 instead of
            // faulting.
            cmd.Parameters.AddWithValue("@IP_BARCODE", billno.ToString());
            cmd.Parameters.AddWithValue("@IP_ANALYSERID", machine);
            cmd.Parameters.AddWithValue("@IP_CARDNUMBER", cardnumber);
            cmd.Parameters.AddWithValue("@IP_CARDTYPE", cardtype.Replace('.', ' ').Replace(' ', ' ').Trim(' ').Replace(".", "").Replace(" ", ""));
            cmd.Parameters.AddWithValue("@IP_REFTYPE", reftype);
            cmd.Parameters.AddWithValue("@IP_SESSIONID", _Session_id);
            raws = cmd.ExecuteNonQuery();
            return raws;
        }
        catch (Exception e)
        {
            raws = 0;
            return raws;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
        }
    }

    /// <summary>
    /// Returns the barcode rows for a session and machine from PR_GET_VAC_BAR_CD, or null on error.
    /// </summary>
    [WebMethod]
    public DataSet GetViewbarcodeList(int _Session_id,string _Machine_id)
    {
        TraceLogU.ErrorLog("GetViewbarcodeList : ", "GetViewbarcodeList");
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_GET_VAC_BAR_CD", con);
            cmd.Connection = con;
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_SESSION_ID", _Session_id);
            cmd.Parameters.AddWithValue("@IP_MACHINE_ID", _Machine_id.ToString());
            Adp = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            Adp.Fill(ds);
            return ds;
        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
            Adp = null;
        }
    }

    /// <summary>
    /// Records an interface state change through PR_INS_lis_communication_lab_OFF.
    /// Communicationmachineoff calls the same procedure with the same parameter layout, so on and
    /// off differ only in the values the caller passes. The machine argument fills the host, user
    /// name and password parameters alike. Returns the affected row count, or 0.
    /// </summary>
    [WebMethod]
    public int Communicationmachineon(string machine, string Communication_ON,
        string Communication_ON1, string Machine_ID1)
    {
        TraceLogU.ErrorLog("Communicationmachineon : ", "Communicationmachineon");
        SqlConnection con = null;
        SqlCommand cmd = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_lis_communication_lab_OFF", con);
            cmd.Connection = con;
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            // The first value is limited to VarChar(20), while the other text parameters allow
            // 1000 characters.
            cmd.Parameters.Add("@IP_InterfaceOnexec", SqlDbType.VarChar, 20).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_InterfaceOnexec"].Value = Communication_ON;
            cmd.Parameters.Add("@IP_InterfaceStopexec", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_InterfaceStopexec"].Value = Communication_ON1;
            cmd.Parameters.Add("@IP_AnalyserName", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_AnalyserName"].Value = Machine_ID1;
            cmd.Parameters.Add("@IP_Hostpc", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_Hostpc"].Value = machine;
            cmd.Parameters.Add("@IP_Username", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_Username"].Value = machine;
            cmd.Parameters.Add("@IP_Password", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_Password"].Value = machine;
            return cmd.ExecuteNonQuery();

        }
        catch (Exception e1)
        {
            return 0;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
        }
    }

    /// <summary>
    /// Mirror of Communicationmachineon; parameter use and return values are the same.
    /// </summary>
    [WebMethod]
    public int Communicationmachineoff(string machine, string Communication_off,
        string Communication_off1, string Machine_ID1)
    {
        TraceLogU.ErrorLog("Communicationmachineoff : ", "Communicationmachineoff");
        SqlConnection con = null;
        SqlCommand cmd = null;
        try
        {
            con = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_lis_communication_lab_OFF", con);
            cmd.Connection = con;
            con.Open();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@IP_InterfaceOnexec", SqlDbType.VarChar, 20).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_InterfaceOnexec"].Value = Communication_off;
            cmd.Parameters.Add("@IP_InterfaceStopexec", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_InterfaceStopexec"].Value = Communication_off1;
            cmd.Parameters.Add("@IP_AnalyserName", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_AnalyserName"].Value = Machine_ID1;
            cmd.Parameters.Add("@IP_Hostpc", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_Hostpc"].Value = machine;
            cmd.Parameters.Add("@IP_Username", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_Username"].Value = machine;
            cmd.Parameters.Add("@IP_Password", SqlDbType.VarChar, 1000).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_Password"].Value = machine;
            return cmd.ExecuteNonQuery();
        }
        catch (Exception e1)
        {
            return 0;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
        }
    }


    /// <summary>
    /// Returns the MACHINE_ID for a serial number; a null Sno is sent as an empty string, so the
    /// query still runs with that value.
    /// </summary>
    [WebMethod]
    public DataSet GetAllMachineId(string Sno)
    {
        TraceLogU.ErrorLog("GetAllMachineId : ", "GetAllMachineId");
        SqlConnection con = null;
        SqlCommand cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            con = new SqlConnection(cStr);
            con.Open();

            cmd = new SqlCommand("SELECT MACHINE_ID FROM MACHINE_PROPERTIES where sno=@sno", con);
            cmd.Parameters.AddWithValue("@sno", Sno ?? "");

            Adp = new SqlDataAdapter(cmd);
            DataSet dsControls = new DataSet();
            Adp.Fill(dsControls);

            return dsControls;

        }
        catch (Exception e1)
        {
            return null;
        }
        finally
        {
            if (con != null)
            {
                con.Close();
            }
            con = null;
            cmd = null;
            Adp = null;
        }
    }


    /// <summary>
    /// Returns mapping status rows for a trimmed machine id from PR_GET_LIS_MAPPINGM_STATUS, or
    /// null on error.
    /// </summary>
    [WebMethod]
    public DataSet MappingStatus( string MachineId)
    {
        TraceLogU.ErrorLog("MappingStatus : ", "MappingStatus");
        SqlConnection Conn = null;
        SqlCommand Cmd = null;
        SqlDataAdapter Adp = null;
        try
        {
            Conn = new SqlConnection(cStr);
            Cmd = new SqlCommand("PR_GET_LIS_MAPPINGM_STATUS");
            Cmd.Connection = Conn;
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.Add("@IP_MACHINE", SqlDbType.VarChar, 120).Direction = ParameterDirection.Input;
            Cmd.Parameters["@IP_MACHINE"].Value = MachineId.Trim();
            Adp = new SqlDataAdapter(Cmd);
            Conn.Open();
            DataSet ds = new DataSet();
            Adp.Fill(ds);
            return ds;
        }
        catch (Exception e)
        {
            return null;
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            Cmd = null;
            Adp = null;
        }
    }


    /// <summary>
    /// Registers the tests ordered for a barcode at a position on an analyser through
    /// PR_INS_LIS_BARCODES1. Returns the affected row count, or 0. Inserting_lis_barcodes makes the
    /// same call with session 1.
    /// </summary>
    [WebMethod]
    public int InsertlisSampleTests(string barcode, string machineid, int Session_id, string POSITION, string PATIENT_NAME, string LPR_CODES, string LPR_DESC)
    {
        TraceLogU.ErrorLog("InsertlisSampleTests : ", "InsertlisSampleTests");
        SqlConnection conn = null;
        SqlCommand cmd = null;
        try
        {
            conn = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_LIS_BARCODES1", conn);
            cmd.Connection = conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@ip_analyserid", machineid.ToString());
            cmd.Parameters.AddWithValue("@ip_barcode", barcode);
            cmd.Parameters.AddWithValue("@ip_POSITION", POSITION);
            cmd.Parameters.AddWithValue("@ip_patient_name", PATIENT_NAME);
            cmd.Parameters.AddWithValue("@ip_LPR_CODES", LPR_CODES);
            cmd.Parameters.AddWithValue("@ip_LPR_DESC", LPR_DESC);
            cmd.Parameters.AddWithValue("@ip_SESSION_ID", Session_id);
            // The status values are fixed, so every row inserted from here starts with LPR status
            // Y and status N.
            cmd.Parameters.AddWithValue("@ip_LPR_STATUS", "Y");
            cmd.Parameters.AddWithValue("@IP_STATUS ", "N");
            conn.Open();
            int row_count = cmd.ExecuteNonQuery();
            conn.Close();
            return row_count;
        }
        catch (Exception e)
        {
            return 0;
        }
        finally
        {
            if (conn != null)
            {
                conn.Close();
            }
            conn = null;
            cmd = null;
        }
    }



    /// <summary>
    /// Appends to a daily text file under LogPath in the LogDataI folder, named by the current day
    /// in dd-MMM-yyyy form plus .txt. With e2 null one timestamped line is written, otherwise two.
    /// A failed write is tried once more and a second failure is ignored. If the LogDataI folder is
    /// missing, nothing is logged and no exception escapes.
    /// </summary>
    [WebMethod]
    public void ErrorLog(string e1, string e2)
    {
       
        // These locals hide the fields of the same names, so each call uses the date at the time
        // of writing; an instance that outlives midnight still writes to the new day's file.
        string strErrorPath = LogPath + "LogDataI\\";
        string strFILELOG = DateTime.Now.ToString("dd-MMM-yyyy");

        if (e2 == null)
        {
            try
            {
                File.AppendAllText(strErrorPath + strFILELOG + extnsn, DateTime.Now + " : " + e1 + System.Environment.NewLine);
            }
            catch (Exception ex)
            {
                try
                {
                    {
                        // The retry repeats the identical append, which helps only when the first
                        // failure was transient, such as the file being briefly locked.
                        File.AppendAllText(strErrorPath + strFILELOG + extnsn, DateTime.Now + " : " + e1 + System.Environment.NewLine);
                    }
                }

                catch (Exception exc)
                {
                }
            }
        }
        else
        {
            try
            {
                {
                    // Each line takes its own DateTime.Now, so the two timestamps can differ
                    // slightly.
                    File.AppendAllText(strErrorPath + strFILELOG + extnsn, DateTime.Now + " : " + e1 + System.Environment.NewLine + DateTime.Now + " : " + e2 + System.Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    {
                        File.AppendAllText(strErrorPath + strFILELOG + extnsn, DateTime.Now + " : " + e1 + System.Environment.NewLine + DateTime.Now + " : " + e2 + System.Environment.NewLine);
                    }
                }
                catch (Exception exc)
                {
                }
            }
        }
    }

    /// <summary>
    /// Accepts base64-encoded raw analyser output, decodes it as ASCII, logs it and stores it
    /// through PR_INS_MACHINE_RAW_DATA_WEB. When a row is inserted it also writes the data to a
    /// text file under ResultPath. Returns Successfuly after an insert and an empty string when no
    /// row was affected. On an exception it returns the message so far followed by the exception
    /// text. ScriptMethod also lets script callers receive a JSON response.
    /// </summary>
    [WebMethod,ScriptMethod(ResponseFormat=ResponseFormat.Json)]
    public string MachineRawData(string MachineRawData1, string machineid , int ProcessingLab,string MachineName)
    {
        // ProcessingLab is used only in this log entry.
        ErrorLog(machineid + "," + MachineName, ProcessingLab.ToString());
        string _MachineRawData = string.Empty;

        // The decode runs before the try, so malformed base64 raises a FormatException that
        // reaches the caller as a service fault instead of an error string.
        byte[] data = System.Convert.FromBase64String(MachineRawData1);
        // ASCII decoding turns every byte above 127 into a question mark, so only 7-bit data
        // passes through unchanged.
        string encodedString = System.Text.Encoding.ASCII.GetString(data);

        _MachineRawData = encodedString;
        encodedString = string.Empty;

        string msg = string.Empty;
        TraceLogU.ErrorLog("MachineRawData : ", "MachineRawData");
        SqlConnection Conn = null;
        SqlCommand cmd = null;
        try
        {
            // The whole decoded payload goes to the local log before the insert, so it is kept
            // even if the insert fails.
            ErrorLog(machineid + "," + MachineName, _MachineRawData);
            Conn = new SqlConnection(cStr);
            cmd = new SqlCommand("PR_INS_MACHINE_RAW_DATA_WEB", Conn);
            cmd.Connection = Conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@IP_MACHINE", machineid);
            cmd.Parameters.AddWithValue("@IP_RECIVEDATA", _MachineRawData);
            Conn.Open();
            int rowsEffeted = cmd.ExecuteNonQuery();
            // The file is written only when the procedure reports an affected row; with zero rows
            // msg stays empty and that empty string is returned.
            if (rowsEffeted > 0)
            {
                msg = "Successfuly";
                TraceLogU.ErrorLog("WebConfig ResultPath : ", ResultPath);
                // The name is ResultPath, a space, MachineName, _RR_, machineid, a space, the day
                // as dd-MMM-yyyy, a space, then hour, minute, second and millisecond joined
                // without padding. At 9:05:03.042 the tail is 95342, so MachineName M1 and
                // machineid 7 give ResultPath followed by M1_RR_7, the day and 95342.
                string FileName = ResultPath + " " + MachineName + "_RR_" + machineid + " " + DateTime.Now.ToString("dd-MMM-yyyy") + " " + DateTime.Now.Hour + DateTime.Now.Minute + DateTime.Now.Second + DateTime.Now.Millisecond;
                // The file is written only if its full path lies in the same directory that
                // ResultPath resolves to. A MachineName or machineid containing a path separator
                // or .. segment changes that directory, and the write is skipped with a log entry
                // even though the database insert has already succeeded.
                if (IsInResultFolder(FileName + ".txt"))
                {
                    // The empty append creates the file when it does not exist; the next call
                    // appends the data and a newline.
                    File.AppendAllText(FileName + ".txt", "");
                    File.AppendAllText(FileName + ".txt", _MachineRawData + System.Environment.NewLine);
                }
                else
                {
                    TraceLogU.ErrorLog("MachineRawData : ", "result file name is outside ResultPath, file not written");
                }
                // Cleared after the write; the method returns only status text, never the data.
                _MachineRawData = "";
            }
            Conn.Close();
        }
        catch (Exception e1)
        {
            _MachineRawData = string.Empty;
            TraceLogU.ErrorLog("MachineRawData : ", e1.ToString());
            // If the insert succeeded and the file step then threw, msg already holds Successfuly,
            // so the caller sees it followed by the exception text.
            return msg + e1.ToString();
        }
        finally
        {
            if (Conn != null)
            {
                Conn.Close();
            }
            Conn = null;
            cmd = null;
        }
        return msg;
    }


    /// <summary>
    /// Compares, ignoring case, the directory a candidate file resolves to with the directory
    /// ResultPath resolves to. One character is appended to ResultPath first because result names
    /// are ResultPath followed by more text. With ResultPath C:\R\ both sides give C:\R. With C:\R
    /// and no trailing separator, both C:\R_ and C:\R M1_RR... give C:\. GetFullPath throws on a
    /// path it cannot parse, and MachineRawData's catch then returns the error text.
    /// </summary>
    private bool IsInResultFolder(string fileName)
    {
        string baseDir = Path.GetDirectoryName(Path.GetFullPath(ResultPath + "_"));
        string fileDir = Path.GetDirectoryName(Path.GetFullPath(fileName));
        return string.Equals(baseDir, fileDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the private result pipeline for the sample in ds_pre. It loads the sample's order rows
    /// into ds, maps each reported test result onto those rows, and writes every row with
    /// database_update. If at least one write succeeded, it calls database_update0. ds_pre,
    /// DsMapping and the bill_no field must be set beforehand. Any exception is logged and ends the
    /// run.
    /// </summary>
    private void db_update(string _MachineId)
    {
        try
        {
            // A null bill_no field throws here, before any database work, and the catch at the end
            // logs it.
            bill_no = bill_no.Trim(' ');
            if (ds_pre.Tables[0].Rows.Count > 0)
            {
                TraceLogU.ErrorLog("SampeNo : ", ds_pre.Tables[0].Rows[0][0].ToString());
                // When no order rows come back, ds_fill records every test as an error result and
                // resets ds, which makes the next check false.
                ds_fill(ds_pre.Tables[0].Rows[0][0].ToString(), _MachineId);
            }
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                // Each reported test is matched against all order rows; a later test that maps to
                // the same row overwrites the earlier result.
                for (int j = 0; j < ds_pre.Tables["tests"].Rows.Count; j++)
                {
                    ds_results_fill(ds_pre.Tables["tests"].Rows[j]["testnam"].ToString(),
                        ds_pre.Tables["tests"].Rows[j]["testres"].ToString(),
                        ds_pre.Tables["tests"].Rows[j]["order_comment"].ToString().Trim(),
                        ds_pre.Tables["tests"].Rows[j]["patient_comment"].ToString().Trim(),
                        ds_pre.Tables["tests"].Rows[j]["result_comment"].ToString().Trim(),
                        _MachineId);
                }
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {

                    // Every row uses the sample number from ds_pre and DISPLAY_NAME from row 0.
                    // The rest comes by position: column 1 as service code, 2 as service
                    // description, 5 as parameter description, 4 as parameter code, 6 as reference
                    // type and 3 as format code, plus the columns added by ds_fill.
                    database_update(ds_pre.Tables[0].Rows[0][0].ToString(),
                      ds.Tables[0].Rows[0]["DISPLAY_NAME"].ToString(),
                      ds.Tables[0].Rows[i][1].ToString(),
                      ds.Tables[0].Rows[i][2].ToString(),
                      ds.Tables[0].Rows[i][5].ToString(),
                      ds.Tables[0].Rows[i][4].ToString(),
                      ds.Tables[0].Rows[i][6].ToString(),
                      ds.Tables[0].Rows[i][3].ToString(),
                      ds.Tables[0].Rows[i]["result"].ToString(),
                      ds.Tables[0].Rows[i]["machine"].ToString(),
                      ds.Tables[0].Rows[i]["order_comment"].ToString(),
                      ds.Tables[0].Rows[i]["patient_comment"].ToString(),
                      ds.Tables[0].Rows[i]["result_comment"].ToString(),
                      "", "", "");
                }
                // res_count counts only rows database_update actually wrote, so a sample whose
                // results were all empty or unmapped never reaches database_update0.
                if (res_count > 0)
                {
                    try
                    {
                        TraceLogU.ErrorLog("ALL MACHINE INSERT DATA", "RESULTS ENTERY IS DONE BY MACHINE TABLES");
                        TraceLogU.ErrorLog("---------------------------------------------------------------------------------------------", "");
                        // Reference type comes from column 6 and the machine from the machine
                        // column of row 0.
                        database_update0(ds_pre.Tables[0].Rows[0][0].ToString(),
                            ds.Tables[0].Rows[0][6].ToString(), ds.Tables[0].Rows[0]["machine"].ToString());
                        res_count = 0;
                    }
                    catch (Exception e)
                    {
                        ErrorLog("Error database_update0 :", e.ToString());
                    }
                }
            }
        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("In db_update() method exception  ", e.ToString());
        }

    }


    /// <summary>
    /// Fills the ds field with the sample's order rows for flag R and session 1. It then adds the
    /// text columns result, machine, order_comment, patient_comment and result_comment, which
    /// ds_results_fill and db_update use. If no rows or no table come back, every ds_pre test is
    /// stored as an error result with reftype 2, and ds is reset.
    /// </summary>
    private void ds_fill(string bill_no, string _MachineId)
    {
        try
        {
            SqlConnection Conn = new SqlConnection(cStr);
            SqlCommand cmd = new SqlCommand("PR_GET_ASSAY_SPEC_COL_DET");
            cmd.Connection = Conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@IP_COLLECTION_NO", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_COLLECTION_NO"].Value = bill_no.Trim();
            cmd.Parameters.Add("@IP_FLAG", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_FLAG"].Value = "R";
            cmd.Parameters.Add("@IP_ANALYSERID", SqlDbType.VarChar, 50).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_ANALYSERID"].Value = _MachineId.ToString();
            cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_SESSION_ID"].Value = 1;
            SqlDataAdapter ad = new SqlDataAdapter(cmd);
            // Fill adds to the ds field rather than to a new DataSet, so rows from an earlier fill
            // remain unless ds was reset.
            ad.Fill(ds);

            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        // Columns added by name default to type string, so numbers assigned to
                        // them later are stored as text.
                        if (!ds.Tables[0].Columns.Contains("result"))
                        {
                            ds.Tables[0].Columns.Add("result");
                        }
                        if (!ds.Tables[0].Columns.Contains("machine"))
                        {
                            ds.Tables[0].Columns.Add("machine");
                        }
                        if (!ds.Tables[0].Columns.Contains("order_comment"))
                        {
                            ds.Tables[0].Columns.Add("order_comment");
                        }
                        if (!ds.Tables[0].Columns.Contains("patient_comment"))
                        {
                            ds.Tables[0].Columns.Add("patient_comment");
                        }
                        if (!ds.Tables[0].Columns.Contains("result_comment"))
                        {
                            ds.Tables[0].Columns.Add("result_comment");
                        }
                        if (ds.Tables[0].Rows.Count > 0)
                        {

                        }
                    }
                    else
                    {
                        // Each test in table 0 of ds_pre is stored under its own barcode, with
                        // testnam passed as both the parameter code and the machine code.
                        for (int p = 0; p < ds_pre.Tables[0].Rows.Count; p++)
                        {
                            LIS_LAB_ERROR_RESULTS(ds_pre.Tables[0].Rows[p]["barcode"].ToString(),
                                null, ds_pre.Tables[0].Rows[p]["testnam"].ToString(), null, 2,
                                ds_pre.Tables[0].Rows[p]["testres"].ToString(),
                                ds_pre.Tables[0].Rows[p]["testnam"].ToString(),
                                _MachineId);
                            // Reset drops all tables, so ds.Tables.Count becomes 0 and db_update
                            // skips the write steps; repeating it on later passes changes nothing
                            // more.
                            ds.Reset();
                        }
                    }
                }
                else
                {
                    // Same handling when the procedure returned no table at all.
                    for (int p = 0; p < ds_pre.Tables[0].Rows.Count; p++)
                    {
                        LIS_LAB_ERROR_RESULTS(ds_pre.Tables[0].Rows[p]["barcode"].ToString(),
                            null, ds_pre.Tables[0].Rows[p]["testnam"].ToString(), null, 2,
                            ds_pre.Tables[0].Rows[p]["testres"].ToString(),
                            ds_pre.Tables[0].Rows[p]["testnam"].ToString(),
                            _MachineId);
                        ds.Reset();
                    }
                }
            }

        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("Exception Error ds_fill ", e.ToString());
        }
    }

    /// <summary>
    /// Converts one analyser result for parameter code str_paramcd and copies it into each matching
    /// order row of ds. Only mapping rows with RESULT_STATUS Y are used. An order row matches when
    /// its column 4 equals mapping column 2, and empty or No Result values are skipped. Mapping
    /// column 5 Y writes fixed text. Otherwise, unless column 7 is Y, the result is scaled by the
    /// factor in column 3 and rounded as column 4 selects.
    /// </summary>
    private void ds_results_fill(string str_paramcd, string str_res, string order_comment, string pat_commnt, string resu_comment, string _MachineId)
    {
        try
        {
            // Asterisks are removed before conversion, so 12.5* is treated as 12.5.
            if (str_res.Contains("*"))
            {
                str_res = str_res.Replace("*", "");
            }
            DataView dv = new DataView(DsMapping);
            // The parameter code is trimmed and placed between single quotes in the filter text.
            dv.RowFilter = "ANA_PARAM_CODE= '" + str_paramcd.Trim() + "' AND RESULT_STATUS = 'Y'";
            DataTable mappingdt = dv.ToTable();
            if (mappingdt.Rows.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        for (int k = 0; k < mappingdt.Rows.Count; k++)
                        {
                            if (ds.Tables[0].Rows[i][4].ToString() == mappingdt.Rows[k][2].ToString() &&
                                str_res != "" && str_res != "No Result")
                            {
                                // Column 5 Y means a fixed result: the mapping's column 6 text is
                                // stored whatever the analyser sent.
                                if (mappingdt.Rows[k][5].ToString() == "Y")
                                {
                                    ds.Tables[0].Rows[i]["result"] = mappingdt.Rows[k][6].ToString();
                                    ds.Tables[0].Rows[i]["order_comment"] = order_comment;
                                    ds.Tables[0].Rows[i]["patient_comment"] = pat_commnt;
                                    ds.Tables[0].Rows[i]["result_comment"] = resu_comment;
                                }
                                else if (mappingdt.Rows[k][7].ToString() != "Y")
                                {
                                    // Reached only when column 7 is not Y; with column 7 Y nothing
                                    // is written and the row keeps its previous result.
                                    try
                                    {
                                        // Results containing comparison signs, percent, minus or
                                        // plus, or a mapping whose column 4 is NONE, are stored
                                        // exactly as received, so a negative value such as -1.2 is
                                        // kept as text without scaling.
                                        if (str_res.Contains("<") || str_res.Contains(">") ||
                                            str_res.Contains("%") || str_res.Contains("-") ||
                                            str_res.Contains("+") || mappingdt.Rows[k][4].ToString() == "NONE")
                                        {
                                            ds.Tables[0].Rows[i]["result"] = str_res;
                                        }
                                        else
                                        {
                                            // This raw value stays if column 4 holds none of the
                                            // codes 0 to 7 handled below.
                                            ds.Tables[0].Rows[i]["result"] = str_res;
                                            if (mappingdt.Rows[k][4].ToString() == "0")
                                            {
                                                // Code 0 multiplies by the factor and rounds to a
                                                // whole number. Math.Round uses banker's rounding,
                                                // so 8.6 with factor 1 gives 9, while 2.5 gives 2
                                                // and 3.5 gives 4.
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) *
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());

                                                ds.Tables[0].Rows[i]["result"] = Math.Round(Convert.ToDouble(ds.Tables[0].Rows[i]["result"])).ToString();
                                            }
                                            else if (mappingdt.Rows[k][4].ToString() == "1")
                                            {
                                                // Code 1 multiplies, rounds to two places, then to
                                                // one. A two-place value ending in 5 is first raised
                                                // by 0.01 so the second rounding goes up: 1.25
                                                // becomes 1.26 and then 1.3, where banker's rounding
                                                // alone would give 1.2.
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) *
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());
                                                String res_1 = Math.Round(Convert.ToDouble(ds.Tables[0].Rows[i]["result"]), 2).ToString();
                                                if (res_1.EndsWith("5"))
                                                {
                                                    res_1 = (Convert.ToDouble(res_1) + 0.01).ToString();
                                                }
                                                ds.Tables[0].Rows[i]["result"] = Math.Round(Convert.ToDouble(res_1), 1).ToString();
                                                // A whole-number result gets .0 appended so one
                                                // decimal place always shows; for example 4 becomes
                                                // 4.0.
                                                if (!ds.Tables[0].Rows[i]["result"].ToString().Contains("."))
                                                {
                                                    ds.Tables[0].Rows[i]["result"] = ds.Tables[0].Rows[i]["result"].ToString() + ".0";
                                                }
                                            }
                                            else if (mappingdt.Rows[k][4].ToString() == "2")
                                            {
                                                // Code 2 multiplies and keeps two decimals, and code
                                                // 3 below keeps three; no trailing zeros are added,
                                                // so 0.75 with factor 2 is stored as 1.5.
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) *
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());

                                                ds.Tables[0].Rows[i]["result"] = Math.Round(Convert.ToDouble(ds.Tables[0].Rows[i]["result"]), 2).ToString();
                                            }
                                            else if (mappingdt.Rows[k][4].ToString() == "3")
                                            {
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) *
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());

                                                ds.Tables[0].Rows[i]["result"] = Math.Round(Convert.ToDouble(ds.Tables[0].Rows[i]["result"]), 3).ToString();
                                            }
                                            else if (mappingdt.Rows[k][4].ToString() == "4")
                                            {
                                                // Codes 4 and 5 divide by the factor instead of
                                                // multiplying. Code 4 rounds to a whole number, so
                                                // 250 with factor 100 gives 2.5 and then 2 under
                                                // banker's rounding.
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) /
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());

                                                ds.Tables[0].Rows[i]["result"] = Math.Round(Convert.ToDouble(ds.Tables[0].Rows[i]["result"])).ToString();
                                            }
                                            else if (mappingdt.Rows[k][4].ToString() == "5")
                                            {
                                                // Code 5 divides, rounds to two places and then to
                                                // one, and appends .0 when needed, so 10 with factor
                                                // 5 gives 2.0; unlike code 1 there is no 0.01
                                                // adjustment.
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) /
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());

                                                String res_2 = Math.Round(Convert.ToDouble(ds.Tables[0].Rows[i]["result"]), 2).ToString();
                                                ds.Tables[0].Rows[i]["result"] = Math.Round(Convert.ToDouble(res_2), 1).ToString();
                                                if (!ds.Tables[0].Rows[i]["result"].ToString().Contains("."))
                                                {
                                                    ds.Tables[0].Rows[i]["result"] = ds.Tables[0].Rows[i]["result"].ToString() + ".0";
                                                }
                                            }
                                            else if (mappingdt.Rows[k][4].ToString() == "6")
                                            {
                                                // Codes 6 and 7 multiply or divide with no rounding;
                                                // the double is turned into text by the string
                                                // column.
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) *
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());
                                            }
                                            else if (mappingdt.Rows[k][4].ToString() == "7")
                                            {
                                                ds.Tables[0].Rows[i]["result"] = Convert.ToDouble(str_res) /
                                                    Convert.ToDouble(mappingdt.Rows[k][3].ToString());
                                            }
                                            // The comments are copied only along this numeric path
                                            // and the fixed-value path; a matched row that takes
                                            // no result keeps its earlier comments.
                                            ds.Tables[0].Rows[i]["order_comment"] = order_comment;
                                            ds.Tables[0].Rows[i]["patient_comment"] = pat_commnt;
                                            ds.Tables[0].Rows[i]["result_comment"] = resu_comment;
                                        }
                                    }
                                    catch (Exception e1)
                                    {
                                        // A conversion failure, such as a non-numeric result or
                                        // factor, keeps the raw result text with the comments
                                        // rather than leaving the row empty.
                                        ds.Tables[0].Rows[i]["result"] = str_res;
                                        ds.Tables[0].Rows[i]["order_comment"] = order_comment;
                                        ds.Tables[0].Rows[i]["patient_comment"] = pat_commnt;
                                        ds.Tables[0].Rows[i]["result_comment"] = resu_comment;
                                    }
                                }
                            }
                            // This runs for every pair of order row and mapping row, matched or
                            // not, so every order row is stamped with the machine id once any
                            // mapping row exists.
                            ds.Tables[0].Rows[i]["machine"] = _MachineId;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("Exception Error  ds_results_fill(string str_paramcd, string str_res) ", e.ToString());
        }
    }

    /// <summary>
    /// Writes one order row through PR_INS_UPD_LABCD with session 1 and the TotalPR field as the
    /// rack position. It increments res_count when the procedure reports affected rows. Exceptions
    /// are swallowed, so a failed row simply does not count.
    /// </summary>
    private void database_update(string bill_no, string patient_name,
       string servicecd, string servicedesc, string paramdesc, string paramcd, string reftype,
       string formatcd, string result_value, string machine,string order_comment, string patient_comment,
        string result_comment,string REG_BILL_NO, string SERVICE_ID, string REG_BILL_ID)
    {
        try
        {
            // Both barcode and result must be non-empty, so rows whose result column
            // ds_results_fill never filled are skipped and do not raise res_count.
            if (bill_no != "" && bill_no != null && result_value != "" && result_value != null)
            {

                SqlConnection Conn = new SqlConnection(cStr);
                SqlCommand Cmd = new SqlCommand("PR_INS_UPD_LABCD");
                Cmd.Connection = Conn;
                Cmd.CommandType = CommandType.StoredProcedure;
                Cmd.Parameters.AddWithValue("@IP_BARCD", bill_no.Trim());
                Cmd.Parameters.AddWithValue("@IP_PATIENT_NAME", patient_name);
                Cmd.Parameters.AddWithValue("@IP_SERVICE_CD", servicecd);
                Cmd.Parameters.AddWithValue("@IP_SERVICE_DESC", servicedesc);
                Cmd.Parameters.AddWithValue("@IP_PARAM_DESC", paramdesc);
                Cmd.Parameters.AddWithValue("@IP_PARAM_CD", paramcd);
                Cmd.Parameters.AddWithValue("@IP_REF_TYPE", reftype);
                Cmd.Parameters.AddWithValue("@IP_RESULT_VALUE", result_value);
                Cmd.Parameters.AddWithValue("@IP_MACHINE", machine);
                Cmd.Parameters.AddWithValue("@IP_FROMAT_CD", formatcd);
                Cmd.Parameters.AddWithValue("@IP_SESSION_ID", 1);
                Cmd.Parameters.AddWithValue("@IP_POS_RACK", TotalPR);
                Cmd.Parameters.AddWithValue("@IP_MACHINE_DONE", machine);
                Cmd.Parameters.AddWithValue("@IP_ORDER_COMMENT", order_comment);
                Cmd.Parameters.AddWithValue("@IP_PATIENT_COMMENT", patient_comment);
                Cmd.Parameters.AddWithValue("@IP_RESULT_COMMENT", result_comment);
                Conn.Open();
                int rowsaffect = Cmd.ExecuteNonQuery();
                if (rowsaffect > 0)
                {
                    res_count++;
                }
            }
        }
        catch (Exception e)
        {
        }
    }


    /// <summary>
    /// Calls PR_INS_LABCD1 with status 1 and session 1 for the sample after its results are
    /// written. It resets res_count first, and it proceeds only when the bill_no field, not the
    /// billno parameter, is non-null. Errors are swallowed.
    /// </summary>
    private void database_update0 (string billno, string reftype , string machine)
    {
        try
        {
            res_count = 0;
            if (bill_no != null)
            {
                SqlConnection Conn = new SqlConnection(cStr);
                SqlCommand Cmd = new SqlCommand("PR_INS_LABCD1");
                Cmd.Connection = Conn;
                Cmd.CommandType = CommandType.StoredProcedure;
                Cmd.Parameters.AddWithValue("@IP_BARCD", billno.Trim());
                Cmd.Parameters.AddWithValue("@IP_MACHINE", machine.Trim());
                Cmd.Parameters.AddWithValue("@IP_LIS_BARCD_BCD_TST", 1);
                Cmd.Parameters.AddWithValue("@IP_SESSION_ID", 1);
                Cmd.Parameters.AddWithValue("@IP_REF_TYPE", reftype);
                Conn.Open();
                Cmd.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
        }
    }


    /// <summary>
    /// Loads table 0 of PR_GETALL_LIS_MAPPINGM1 for the machine and session 1 into DsMapping. On
    /// failure DsMapping keeps what it held before, which is null if it was never loaded.
    /// </summary>
    private void DataSetMappFill(string _MachineId)
    {
        try
        {
            SqlConnection Conn = new SqlConnection(cStr);
            SqlCommand Cmd = new SqlCommand("PR_GETALL_LIS_MAPPINGM1");
            Cmd.Connection = Conn;
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.AddWithValue("@IP_MACHINE_ID", _MachineId.ToString());
            Cmd.Parameters.AddWithValue("@IP_SESSION_ID", 1);
            SqlDataAdapter da1 = new SqlDataAdapter(Cmd);
            DataSet ds11 = new DataSet();
            da1.Fill(ds11);
            DsMapping = ds11.Tables[0];
            Conn.Close();
        }
        catch (Exception e)
        {

        }

    }


    /// <summary>
    /// Looks up bidirectional orders for a barcode with flag B, session 1 and the processing lab
    /// id. When rows come back, it passes table 0 to lprs_update so the matching host codes end up
    /// in HostCodeS. Exceptions are ignored.
    /// </summary>
    private void aces_fill(string barcode, string position, string _MachineId, int PROCESSINGLABID, string MachineName)
    {
        TraceLogU.ErrorLog("Method aces_fill : ", barcode + "," + position + "," + _MachineId + "," + MachineName);
        try
        {
            SqlConnection Conn = new SqlConnection(cStr);
            SqlCommand cmd = new SqlCommand("PR_GET_ASSAY_SPEC_COL_DET_BI_LAB");
            cmd.Connection = Conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@IP_COLLECTION_NO", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_COLLECTION_NO"].Value = barcode.Trim();
            cmd.Parameters.Add("@IP_FLAG", SqlDbType.VarChar, 15).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_FLAG"].Value = "B";
            cmd.Parameters.Add("@IP_ANALYSERID", SqlDbType.VarChar, 50).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_ANALYSERID"].Value = _MachineId.ToString();
            cmd.Parameters.Add("@IP_SESSION_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_SESSION_ID"].Value = 1;
            cmd.Parameters.Add("@IP_LabProcess_ID", SqlDbType.Int, 64).Direction = ParameterDirection.Input;
            cmd.Parameters["@IP_LabProcess_ID"].Value = PROCESSINGLABID;
            DataSet ds_or = new DataSet();
            SqlDataAdapter Sda = new SqlDataAdapter(cmd);
            Sda.Fill(ds_or);
            // No table or no rows skips lprs_update, leaving HostCodeS unchanged.
            if (ds_or.Tables.Count > 0 && ds_or.Tables[0].Rows.Count > 0)
            {
                lprs_update(barcode, position, ds_or.Tables[0], MachineName, _MachineId);
            }
            // Reset clears the local DataSet; lprs_update has already copied what it needs into
            // HostCodeS.
            ds_or.Reset();
        }
        catch (Exception e)
        {

        }
    }

    /// <summary>
    /// Runs ord_val over the order rows and keeps only the code string, element 0, in HostCodeS;
    /// the description string is discarded.
    /// </summary>
    private void lprs_update(string barcode, string position, DataTable ds_or, string MachineName, string MachineId)
    {
        try
        {
            TraceLogU.ErrorLog("lprs_update (MachineName):MachineId :", MachineName + "," + MachineId);
            string lpr = "";
            if (ds_or.Rows.Count > 0)
            {
                // ord_val returns its array from both the normal and the exception path and never
                // null, so LS[0] and LS[1] always exist.
                string[] LS = ord_val(ds_or, MachineName, MachineId);
                lpr = LS[0];
                string lprdesc = LS[1];
                HostCodeS = lpr;
                lpr = string.Empty;
                lprdesc = string.Empty;
            }
        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("lprs_update(string barcode, string position, DataTable ds_or) Exception   :", e.ToString());
        }
    }


    /// <summary>
    /// Builds order codes and descriptions for one analyser from the HIMS codes in column 4 of the
    /// order rows. Each code is looked up in DsMapping with TEST_STATUS Y. The first mapping row is
    /// appended in the format chosen by the exact machine-type string, and unrecognised types add
    /// nothing. Element 0 holds the codes and element 1 the names joined by a space, comma and
    /// space. On an exception the strings built so far are returned.
    /// </summary>
    private string[] ord_val(DataTable ds_or, string Machine_Type, string MachineId)
    {
        // Splitting three spaces on a space gives four empty strings, so elements 0 and 1 start
        // empty and can be appended to directly.
        string[] barcd = "   ".Split(' ');
        try
        {
            string lprcode = string.Empty;
            for (int i = 0; i < ds_or.Rows.Count; i++)
            {
                DataView mappingDv = new DataView(DsMapping);
                mappingDv.RowFilter = "HIMS_PARAM_CODE='" + ds_or.Rows[i][4].ToString() + "'" + "AND TEST_STATUS = 'Y'";
                DataTable mappingDt = mappingDv.ToTable();
                // Tests whose HIMS code has no mapping with TEST_STATUS Y are skipped for every
                // machine type.
                if (mappingDt.Rows.Count > 0)
                {
                    if (Machine_Type == ("OlympusAU400"))
                    {
                        if (mappingDt.Rows.Count > 0)
                        {
                            // Two-digit codes: each mapped code is left-padded with 0 to two
                            // characters and appended with no separator, so codes 5 and 12 give
                            // 0512.
                            barcd[0] = barcd[0] + mappingDt.Rows[0][0].ToString().PadLeft(2, '0');
                            barcd[1] = barcd[1] + mappingDt.Rows[0][1].ToString() + " , ";
                            // Each matched test is also registered through Inserting_lis_barcodes,
                            // with glb_barcode as the barcode, the HIMS code as LPR_CODES and the
                            // padded analyser code as LPR_DESC. A null glb_barcode throws here,
                            // and ord_val returns what it has built.
                            Inserting_lis_barcodes(glb_barcode.ToString(),
                                 "",
                                 "",
                                 ds_or.Rows[i][4].ToString(),
                                 mappingDt.Rows[0][0].ToString().PadLeft(2, '0'), MachineId
                                 , "", "");
                        }

                    }
                    else if (Machine_Type == ("OlympusAU480"))
                    {

                        if (mappingDt.Rows.Count > 0)
                        {
                            // Same two-digit padding as the branch above, read by column name and
                            // without registering each test.
                            barcd[0] = barcd[0] + mappingDt.Rows[0]["ANA_PARAM_CODE"].ToString().PadLeft(2, '0');
                            barcd[1] = barcd[1] + (mappingDt.Rows[0]["ANA_PARAM_NAME"].ToString()) + " , ";
                        }

                    }
                    else if (Machine_Type == ("BeckManCoulterLH500") || Machine_Type == ("BeckManCoulterLH750")
                        || Machine_Type == ("BeckManCoulterHmx") || Machine_Type == ("BeckManCoulterLH780"))
                    {
                        if (mappingDv.Count > 0)
                        {
                            // For this group of machine types any mapped test replaces both
                            // strings with DIFF, discarding codes appended by earlier rows.
                            barcd[0] = "DIFF";
                            barcd[1] = "DIFF";
                        }
                    }
                    else if (Machine_Type == ("ARCHITECT1000ISR"))
                    {
                        // Codes are written as ^^^ followed by the mapped code without its last
                        // character, separated by a backslash, and a code already present is not
                        // added again. For example AB1 and CD1 give ^^^AB\^^^CD. An empty mapped
                        // code makes Substring throw, and the strings built so far are returned.
                        if (mappingDt.Rows.Count > 0 && !barcd[0].Contains("^^^" + mappingDt.Rows[0][0].ToString().Substring(0, mappingDt.Rows[0][0].ToString().Length - 1)))
                        {
                            // The separator goes only between codes, never before the first.
                            if (barcd[0] != "")
                            {
                                barcd[0] += '\\';
                            }
                            string lprcode1 = mappingDt.Rows[0][0].ToString();
                            lprcode1 = lprcode1.Substring(0, lprcode1.Length - 1);
                            barcd[0] = barcd[0] + "^^^" + lprcode1;
                            barcd[1] = barcd[1] + mappingDt.Rows[0][1].ToString() + " , ";
                        }

                    }
                    else if (Machine_Type == ("ADVIACENTER"))
                    {
                        if (mappingDt.Rows.Count > 0 && !barcd[0].Contains(mappingDt.Rows[0][0].ToString()))
                        {
                            if (barcd[0] != "")
                            {
                                barcd[0] += "\\";
                            }
                            string lprcode1 = mappingDt.Rows[0][0].ToString();
                            // Same ^^^ and backslash format, but the last four characters are
                            // dropped, so a mapped code shorter than four characters throws and
                            // ord_val returns the strings built so far.
                            lprcode1 = lprcode1.Substring(0, lprcode1.Length - 4);
                            barcd[0] = barcd[0] + "^^^" + lprcode1;
                            barcd[1] = barcd[1] + mappingDt.Rows[0][1].ToString() + " , ";
                        }
                    }
                    else if (Machine_Type == ("SIEMENS_DIMENSION"))
                    {

                        // Each code is followed by character 28, and the duplicate test includes
                        // that character; codes A and B give A, character 28, B, character 28.
                        if (mappingDt.Rows.Count > 0 && !barcd[0].Contains(mappingDt.Rows[0]["ANA_PARAM_CODE"].ToString() + (Char)(28)))
                        {
                            barcd[0] = barcd[0] + mappingDt.Rows[0]["ANA_PARAM_CODE"].ToString() + (Char)(28);
                            barcd[1] = barcd[1] + mappingDt.Rows[0]["ANA_PARAM_NAME"].ToString() + " , ";
                        }


                    }
                    else if (Machine_Type == ("ELITE_PRO"))
                    {
                        if (mappingDt.Rows.Count > 0 && !barcd[0].Contains(mappingDt.Rows[0][0].ToString()))
                        {
                            if (barcd[0] != "")
                            {
                                barcd[0] += '\\';
                            }
                            // Same ^^^ and backslash format, using the full mapped code.
                            barcd[0] = barcd[0] + "^^^" + mappingDt.Rows[0][0].ToString();
                            barcd[1] = barcd[1] + mappingDt.Rows[0][1].ToString() + " , ";
                        }

                    }
                    else if (Machine_Type == ("OlympusAU480_Quavaro"))
                    {

                        if (mappingDt.Rows.Count > 0)
                        {
                            // Same two-digit padding by column name as the earlier branches.
                            barcd[0] = barcd[0] + mappingDt.Rows[0]["ANA_PARAM_CODE"].ToString().PadLeft(2, '0');
                            barcd[1] = barcd[1] + (mappingDt.Rows[0]["ANA_PARAM_NAME"].ToString()) + " , ";
                        }

                    }
                    else if (Machine_Type == ("DXH900"))
                    {
                        if (mappingDt.Rows.Count > 0)
                        {
                            barcd[0] = barcd[0] + mappingDt.Rows[0]["ANA_PARAM_CODE"].ToString().PadLeft(2, '0');
                            barcd[1] = barcd[1] + (mappingDt.Rows[0]["ANA_PARAM_NAME"].ToString()) + " , ";
                        }

                    }

                }
            }

            return barcd;
        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("In ord_val(string lprcode) exception is:", e.ToString());
            return barcd;
        }
    }


    /// <summary>
    /// Stores one quality-control value through PR_INS_LISCONTROLDATA with an empty analyser id and
    /// session 1. ControldataInsertResult sends the same fields with caller-supplied analyser and
    /// session. Errors are logged, not thrown.
    /// </summary>
    private void QCInsertdata(string CONTROLTYPE, string CONTROLNAME, string str_recs, string HIMS_PARAM_CD)
    {
        try
        {
            SqlConnection con = new SqlConnection(cStr);
            string qcinsert = "PR_INS_LISCONTROLDATA";

            SqlCommand contcmd = new SqlCommand(qcinsert);
            contcmd.Connection = con;
            contcmd.CommandType = CommandType.StoredProcedure;
            contcmd.Parameters.AddWithValue("@IP_ANALYSER_ID", "");
            contcmd.Parameters.AddWithValue("@IP_CONTROL_TYPE", CONTROLTYPE.ToString());
            contcmd.Parameters.AddWithValue("@IP_CONTROL_LOTNO", CONTROLNAME.ToString());
            contcmd.Parameters.AddWithValue("@IP_CONTROL_VALUE", str_recs.ToString());
            contcmd.Parameters.AddWithValue("@IP_HIMS_PARAM_CODE", HIMS_PARAM_CD.ToString());
            // Session is sent here as the string 1, not the int 1 that the other private helpers
            // use.
            contcmd.Parameters.AddWithValue("@IP_SESSION_ID", "1");
            con.Open();
            contcmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("Exception Error QCInsertdata Method :", e.ToString());
        }
    }


    /// <summary>
    /// Reports whether DtControls holds a row whose LOT_NO or LOT_DESC equals CName exactly. Any
    /// exception while filtering, including one raised by the filter expression parser, is treated
    /// as not found.
    /// </summary>
    private Boolean Control_Name_Exists(String CName)
    {
        try
        {
            DataView dv = new DataView(DtControls);
            dv.RowFilter = "LOT_NO='" + CName + "' or LOT_DESC='" + CName + "'";
            if (dv.Count > 0)
            {
                TraceLogU.ErrorLog("In Control_Name_Exists(string CName return true) and control", CName);
                return true;
            }
            else
            {
                return false;
            }
        }
        catch 
        {
            return false;
        }
    }


    /// <summary>
    /// Inserts one test for a barcode through PR_INS_LIS_BARCODES1 with session 1, LPR status Y and
    /// status N, matching the public InsertlisSampleTests. Errors are logged and not rethrown, so
    /// ord_val continues with the next test.
    /// </summary>
    private void Inserting_lis_barcodes(string barcode, string POSITION, string PATIENT_NAME, string LPR_CODES, string LPR_DESC,
        string Machine_ID, string gender, string DBO)
    {
        try
        {
            TraceLogU.ErrorLog("Entered Inserting_lis_barcodes(string barcode, string POSITION, string PATIENT_NAME, string LPR_CODES, string LPR_DESC)", "");
            SqlConnection con = new SqlConnection(cStr);
            SqlCommand Cmd = new SqlCommand("PR_INS_LIS_BARCODES1", con);
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.Parameters.AddWithValue("@ip_analyserid", Machine_ID.ToString());
            Cmd.Parameters.AddWithValue("@ip_barcode", barcode);
            Cmd.Parameters.AddWithValue("@ip_POSITION", POSITION);
            Cmd.Parameters.AddWithValue("@ip_patient_name", PATIENT_NAME);
            Cmd.Parameters.AddWithValue("@ip_LPR_CODES", LPR_CODES);
            Cmd.Parameters.AddWithValue("@ip_LPR_DESC", LPR_DESC);
            Cmd.Parameters.AddWithValue("@ip_SESSION_ID", 1);
            Cmd.Parameters.AddWithValue("@ip_LPR_STATUS", "Y");
            Cmd.Parameters.AddWithValue("@IP_STATUS ", "N");
            con.Open();
            Cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception e)
        {
            TraceLogU.ErrorLog("Error : Inserting_lis_barcodes exception is:", e.ToString());
        }
    }
}
