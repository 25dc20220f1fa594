/// <summary>
/// Stores a set of text values about a billed service parameter: bill number, patient name, service
/// and parameter codes and descriptions, reference type, machine, format code, a total and three
/// comments. Each public property reads and writes its own private backing field directly, with no
/// validation, trimming or conversion, so callers fill it field by field and read back exactly what
/// they set.
/// </summary>
public class SubParemeters
{
    /// <summary>
    /// Every backing field starts as null and stays null until its setter runs, so readers must
    /// allow for null as well as empty text.
    /// </summary>
    private string _bill_no;
    private string _result_value;
    private string _servicecd;
    private string _patient_name;
    private string _servicedesc;
    private string _paramdesc;
    private string _paramcd;
    private string _reftype;
    private string _machine;
    private string _formatcd;
    /// <summary>
    /// The total is kept as text; nothing here parses or checks it as a number, so any string,
    /// including an empty one, is accepted.
    /// </summary>
    private string _TotalPR;
    private string _order_comment;
    private string _patient_comment;
    private string _result_comment;

    public string bill_no
    {
        get
        {
            return this._bill_no;
        }
        set
        {
            _bill_no = value;
        }
    }
    /// <summary>
    /// The result is stored as the exact string given, so any units or formatting stay as supplied.
    /// </summary>
    public string result_value
    {
        get
        {
            return this._result_value;
        }
        set
        {
            _result_value = value;
        }
    }
    public string servicecd
    {
        get
        {
            return this._servicecd;
        }
        set
        {
            _servicecd = value;
        }
    }
    public string patient_name
    {
        get
        {
            return this._patient_name;
        }
        set
        {
            _patient_name = value;
        }
    }
    public string servicedesc
    {
        get
        {
            return this._servicedesc;
        }
        set
        {
            _servicedesc = value;
        }
    }
    public string paramdesc
    {
        get
        {
            return this._paramdesc;
        }
        set
        {
            _paramdesc = value;
        }
    }
    public string paramcd
    {
        get
        {
            return this._paramcd;
        }
        set
        {
            _paramcd = value;
        }
    }
    public string reftype
    {
        get
        {
            return this._reftype;
        }
        set
        {
            _reftype = value;
        }
    }
    public string machine
    {
        get
        {
            return this._machine;
        }
        set
        {
            _machine = value;
        }
    }
    public string formatcd
    {
        get
        {
            return this._formatcd;
        }
        set
        {
            _formatcd = value;
        }
    }
    public string TotalPR
    {
        get
        {
            return this._TotalPR;
        }
        set
        {
            _TotalPR = value;
        }
    }
    /// <summary>
    /// The three comment properties are independent; setting one never copies into or clears
    /// another.
    /// </summary>
    public string order_comment
    {
        get
        {
            return this._order_comment;
        }
        set
        {
            _order_comment = value;
        }
    }
    public string patient_comment
    {
        get
        {
            return this._patient_comment;
        }
        set
        {
            _patient_comment = value;
        }
    }
    /// <summary>
    /// Assigning null here, as with every setter, simply overwrites the stored value with null.
    /// </summary>
    public string result_comment
    {
        get
        {
            return this._result_comment;
        }
        set
        {
            _result_comment = value;
        }
    }

}
