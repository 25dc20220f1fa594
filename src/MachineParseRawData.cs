using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

/// <summary>
/// Splits an incoming message into lines, stores the raw text, and builds the acknowledgement
/// returned to the sender.
/// </summary>
public class MachineParseRawData
{
    string HL7Message;
    string[] MessageArray;

    string parseResponse;
    string errorDescription = string.Empty;

    WebServiceLogTracker _log = new WebServiceLogTracker();
    MachineSDB _db = new MachineSDB();

    public MachineParseRawData()
    {
    }

    public string msgParser(string _msgId, string _messageType, string _eventType, string Message, string _senderIp)
    {
        string _msgACK = null;
        string _patSeg = null;
        string _response = string.Empty;
        string _patId = string.Empty;
        string _ackMsg = string.Empty;
        try
        {
            // The two-character sequence backslash-r becomes a line feed; the split then takes a real
            // CR, LF or CR LF as the end of a line.
            HL7Message = Message.Replace("\\r", "\n"); //this represent if any \r came in the string it is treated as \n now

            MessageArray = HL7Message.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None); // spliting the arrays line by line based on line 

            //Get MSH Segment from the Message Array
            _msgACK = MessageArray[0].TrimStart('\n').TrimEnd('\n').TrimStart('\r').TrimEnd('\r'); //this removes extra \n or \r from the string
            // The third line, not the first, supplies the patient id: its third field up to the
            // first caret.
            _patSeg = MessageArray[2].TrimStart('\n').TrimEnd('\n').TrimStart('\r').TrimEnd('\r');//this removes extra \n or \r from the string
            _patId = _patSeg.Split('|')[2].Split('^')[0];

            //Get PID Segment
            string[] mshSegment = MessageArray[0].TrimStart('\n').TrimEnd('\n').TrimStart('\r').TrimEnd('\r').Split('|');// no use for this time bcz patId is not neccessary
            string[] _pidSeg = MessageArray[1].TrimStart('\n').TrimEnd('\n').TrimStart('\r').TrimEnd('\r').Split('|');
            string[] _obxSeg = MessageArray[2].TrimStart('\n').TrimEnd('\n').TrimStart('\r').TrimEnd('\r').Split('|');
            // At least four lines are required; a shorter message throws here and is answered with
            // an AR acknowledgement built from the first line.
            string[] _nteSeg = MessageArray[3].TrimStart('\n').TrimEnd('\n').TrimStart('\r').TrimEnd('\r').Split('|');

            // Save MSH ALL Message
            parseResponse = _db.SaveMsgs(HL7Message, _messageType, _eventType, _msgId, _patId, _senderIp); // saving the raw data to DB

            // parseResponse is "S" when the message was stored, so this branch answers AA, else AE with
            // the error text; any other message id returns an empty string.
            if (_msgId == "ADT")
            {

                _log.ErrorLog("Message Type : " + _msgId, null);
                _log.ErrorLog("Parse Response : " + parseResponse, null);
                if (parseResponse == "S")
                {
                    _ackMsg = "AA";
                    _response = prepareACK(_msgACK, _ackMsg, "Success");

                }
                else
                {
                    _ackMsg = "AE";
                    _response = prepareACK(_msgACK, _ackMsg, parseResponse);
                }

            }





        }
        catch (Exception ex)
        {
            _log.ErrorLog("eMethod : msgParser ", "eDesc : " + ex.Message);
            // If the first line is null or too short, prepareACK returns a plain error text
            // instead of an ACK.
            _response = prepareACK(_msgACK, "AR", "Rejected : " + ex.Message);
        }

        return _response;
    }


    private string prepareACK(string _mshSeg, string _ackCode, string _errDesc)
    {
        string _retResponse = string.Empty;
        try
        {

            //Get MSH Segment from the Message Array
            string[] _mshSegment = _mshSeg.TrimStart('\n').TrimEnd('\n').Split('|'); // spliting the MSH segment from the array # statement should not split it per line.
            // Reply header swaps sender and receiver: fields 4 and 5 come before 2 and 3, and the
            // message type becomes ACK with the incoming trigger after the first caret. Field 9,
            // the control id, is echoed both in the header and in MSA. Fewer than 12 fields lands
            // in the catch; the optional field 12 may be missing.
            _retResponse = _mshSegment[0] + "|" + _mshSegment[1] + "|" + _mshSegment[4] + "|" + _mshSegment[5] + "|" + _mshSegment[2] + "|" + _mshSegment[3] + "|" + _mshSegment[6] + "||ACK^" + _mshSegment[8].Split('^')[1] + "|" + _mshSegment[9] + "|" + _mshSegment[10] + "|" + _mshSegment[11] + "|" + (_mshSegment.Length > 12 ? _mshSegment[12] : "") + '\r' + "MSA|" + _ackCode + "|" + _mshSegment[9] + "|" + _errDesc;

        }
        catch (Exception ex)
        {
            _log.ErrorLog("eMethod : prepareACK ", "eDesc : " + ex.Message);
            _retResponse = "Invalid Message Format. Not having valid MSH Segment. errorDesc : " + ex.Message;
        }

        return _retResponse;
    }
}
