/*
 * Runs two SQL Server stored procedures with the connection string read from the appSettings key
 * sConn. saveResults sends one lab result to PR_INS_UPD_LABCD and returns the procedure's
 * @OP_RESULT text. SaveMsgs stores a raw message through PR_INS_HL7_MSG and returns "S". Neither
 * method throws: failures are logged through WebServiceLogTracker and come back as text for the
 * caller to report. Each call replaces the shared connection and command fields, and each closes
 * its connection in a finally block.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

public class MachineSDB
{
    /// <summary>
    /// Each call puts a new connection and command here; saveResults reads its output parameter
    /// back from _sCmd after execution.
    /// </summary>
    SqlConnection _sConn;
    SqlCommand _sCmd;
    SqlDataAdapter _sDa;
    DataTable _lvDt;
    DataSet _lvDs;

    WebServiceLogTracker _log = new WebServiceLogTracker();

    /// <summary>
    /// Static, so every new instance overwrites the value that all instances use.
    /// </summary>
    static string _cString;

    public MachineSDB()
    {

        try
        {
            // A missing key makes ToString throw; the error is logged and _cString keeps whatever
            // an earlier instance set, or null on the first.
            _cString = ConfigurationManager.AppSettings["sConn"].ToString();

        }
        catch (Exception ex)
        {
            _log.ErrorLog("DBA : DBA : " + ex.Message);
        }

    }

    #region LIS IMP Function

    public string saveResults(SubParemeters Paremeters)
    {
        string _response = string.Empty;

        try
        {
            // Cleared so a command left from an earlier call is never read back when the guard
            // below fails.
            _sCmd = null;
            if (Paremeters.bill_no != "" && Paremeters.bill_no != null && Paremeters.result_value != "" && Paremeters.result_value != null)
            {
                _sConn = new SqlConnection(_cString);

                _sCmd = new SqlCommand("PR_INS_UPD_LABCD");
                _sCmd.Connection = _sConn;

                _sCmd.CommandType = CommandType.StoredProcedure;

                // Only the barcode is trimmed. AddWithValue takes its SQL types from the values.
                // Session id is always 1, and machine is sent both as @IP_MACHINE and
                // @IP_MACHINE_DONE.
                _sCmd.Parameters.AddWithValue("@IP_BARCD", Paremeters.bill_no.Trim());
                _sCmd.Parameters.AddWithValue("@IP_PATIENT_NAME", Paremeters.patient_name);
                _sCmd.Parameters.AddWithValue("@IP_SERVICE_CD", Paremeters.servicecd);
                _sCmd.Parameters.AddWithValue("@IP_SERVICE_DESC", Paremeters.servicedesc);
                _sCmd.Parameters.AddWithValue("@IP_PARAM_DESC", Paremeters.paramdesc);
                _sCmd.Parameters.AddWithValue("@IP_PARAM_CD", Paremeters.paramcd);
                _sCmd.Parameters.AddWithValue("@IP_REF_TYPE", Paremeters.reftype);
                _sCmd.Parameters.AddWithValue("@IP_RESULT_VALUE", Paremeters.result_value);
                _sCmd.Parameters.AddWithValue("@IP_MACHINE", Paremeters.machine);
                _sCmd.Parameters.AddWithValue("@IP_FROMAT_CD", Paremeters.formatcd);
                _sCmd.Parameters.AddWithValue("@IP_SESSION_ID", 1);
                _sCmd.Parameters.AddWithValue("@IP_POS_RACK", Paremeters.TotalPR);
                _sCmd.Parameters.AddWithValue("@IP_MACHINE_DONE", Paremeters.machine);
                _sCmd.Parameters.AddWithValue("@IP_ORDER_COMMENT", Paremeters.order_comment);
                _sCmd.Parameters.AddWithValue("@IP_PATIENT_COMMENT", Paremeters.patient_comment);
                _sCmd.Parameters.AddWithValue("@IP_RESULT_COMMENT", Paremeters.result_comment);
                // Holds up to 100 characters; it is filled only after ExecuteNonQuery returns.
                _sCmd.Parameters.Add("@OP_RESULT", SqlDbType.VarChar, 100).Direction = ParameterDirection.Output;

                if (_sConn.State == ConnectionState.Closed)
                {
                    _sConn.Open();
                }
                // Execution errors are logged here and passed on, so the outer catch answers their text.
                try
                { _sCmd.ExecuteNonQuery(); }
                catch (Exception ex)
                {
                    _log.ErrorLog("eMethod : 'PR_INS_UPD_LABCD' Procedure In 'PR_INS_UPD_LABCD' : Execution Block", "eDesc : " + ex.Message);
                    // A bare throw keeps the original exception, so the outer catch returns its
                    // message.
                    throw;
                }
            }


            // When the barcode or result is empty, _sCmd is null, which falls into the outer catch.
            if (_sCmd.Parameters["@OP_RESULT"] != null)
            {
                // If the procedure leaves the output as SQL NULL, Value is DBNull.Value, not null.
                // Its ToString() is "", so that case takes the empty-string branch below.
                if (_sCmd.Parameters["@OP_RESULT"].Value != null)
                {
                    if (_sCmd.Parameters["@OP_RESULT"].Value.ToString() != string.Empty)
                    {
                        _response = _sCmd.Parameters["@OP_RESULT"].Value.ToString();
                    }
                    else
                    {
                        _log.ErrorLog("saveSub_ORM_O01 : OP_RESULT Value.ToString() Null");
                        // All three missing-output branches return this same text, so only the log
                        // line tells them apart.
                        _response = "object reference not set to an instance of an object";
                    }
                }
                else
                {
                    _log.ErrorLog("saveSub_ORM_O01 : OP_RESULT Value Null");
                    _response = "object reference not set to an instance of an object";
                }
            }
            else
            {
                _log.ErrorLog("saveSub_ORM_O01 : OP_RESULT Object Null");
                _response = "object reference not set to an instance of an object";
            }
        }
        catch (Exception ex)
        {
            _log.ErrorLog("eMethod : 'saveSub_ORM_O01' Procedure In 'PR_INS_HL7_ORM_O01'", "eDesc : " + ex.Message);
            _response = ex.Message;
        }
        finally
        {
            // The connection is created only inside the guard, so it can be null here.
            if (_sConn != null && _sConn.State == ConnectionState.Open)
            {
                _sConn.Close();
            }
        }
        return _response;
    }

    #endregion

    #region Save MSG

    /// <summary>
    /// Stores the raw message and returns "S"; failures are logged and their text returned, so the
    /// caller still sends an acknowledgement.
    /// </summary>
    public string SaveMsgs(string _oMsg, string _msgType, string _eventType, string _msgId, string _patId, string _senderIp)
    {
        // Profile and communication type ids are always 1, and company and location codes are
        // fixed. The formatted message, ack and file fields are sent empty. The sender IP goes
        // into @IP_SEND_SYS_NAME.
        string _response = string.Empty;
        try
        {
            _sConn = new SqlConnection(_cString);

            _sCmd = new SqlCommand("PR_INS_HL7_MSG");
            _sCmd.Connection = _sConn;

            _sCmd.CommandType = CommandType.StoredProcedure;

            _sCmd.Parameters.Add("@IP_PROFILE_ID", SqlDbType.Int).Value = 1;
            // VarChar parameters are given no size, so each size is taken from its value.
            _sCmd.Parameters.Add("@IP_ORIGINAL_MSG", SqlDbType.VarChar).Value = _oMsg;
            _sCmd.Parameters.Add("@IP_FORMATED_MSG", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_ACK_MSG", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_COMM_TYPE_ID", SqlDbType.Int).Value = 1;
            _sCmd.Parameters.Add("@IP_MSG_TYPE_ID", SqlDbType.VarChar).Value = _msgType;
            _sCmd.Parameters.Add("@IP_FILE_NAME", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_FILE_PATH", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_MSG_EVENT_TYPE", SqlDbType.VarChar).Value = _eventType;
            _sCmd.Parameters.Add("@IP_PATIENT_ID", SqlDbType.VarChar).Value = _patId;
            _sCmd.Parameters.Add("@IP_HL7_CLIENT_MSG_ID", SqlDbType.VarChar).Value = _msgId;
            _sCmd.Parameters.Add("@IP_PAT_INFO_SHINK", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_INS_INFO_SHINK", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_HEALTH_INFO_SHINK", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_ALRGY_INFO_SHINK", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_SEND_SYS_NAME", SqlDbType.VarChar).Value = _senderIp;
            _sCmd.Parameters.Add("@IP_RECV_SYS_NAME", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_PRODUCT_VERSION", SqlDbType.VarChar).Value = "";
            _sCmd.Parameters.Add("@IP_COMPANYCD", SqlDbType.VarChar).Value = "SUB";
            _sCmd.Parameters.Add("@IP_LOCATIONCD", SqlDbType.VarChar).Value = "MUM";

            if (_sConn.State == ConnectionState.Closed)
            {
                _sConn.Open();
            }

            _sCmd.ExecuteNonQuery();
            // Set only after the procedure returns without error; msgParser treats exactly "S" as
            // stored and any other text as the error description.
            _response = "S";
        }
        catch (Exception ex)
        {
            _log.ErrorLog("eMethod : 'SaveInboundMsgs' Procedure In 'PR_INS_HL7_MSG'", "eDesc : " + ex.Message);
            // The exception text takes the place of "S" and becomes the description in the AE
            // acknowledgement.
            _response = ex.Message;
        }
        finally
        {
            // Runs whether or not execution failed, so the connection is not left open.
            if (_sConn.State == ConnectionState.Open)
            {
                _sConn.Close();
            }
        }
        return _response;
    }

    #endregion
}
