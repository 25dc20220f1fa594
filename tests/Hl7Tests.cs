using System;
using Xunit;

[Collection("stand-in")]
public class Hl7Tests
{
    const string Header = "MSH|^~\\&|AU480|LAB|LIS|HOSP|20261214120000||ADT^A01|MSG7001|P|2.3|";

    static SubParemeters Line(string barcode, string value)
    {
        SubParemeters line = new SubParemeters();
        line.bill_no = barcode;
        line.patient_name = "Asha Rao";
        line.servicecd = "S001";
        line.paramcd = "P002";
        line.paramdesc = "Triglycerides";
        line.reftype = "1";
        line.result_value = value;
        line.machine = "HL701";
        return line;
    }

    [Fact]
    public void AdtMessageIsStoredAndAnsweredAa()
    {
        // The segments here are split by \n, yet the expected ACK joins MSH and MSA with \r. The
        // ACK swaps the sending and receiving application and facility, and keeps control id
        // MSG7001.
        string message = Header + "\nEVN|A01\nPID|1|PT7001^^^HOSP||Rao^Asha\nPV1|1|O";

        string ack = new MachineParseRawData().msgParser("ADT", "ADT", "A01", message, "analyser-14");

        Assert.Equal("MSH|^~\\&|LIS|HOSP|AU480|LAB|20261214120000||ACK^A01|MSG7001|P|2.3|\rMSA|AA|MSG7001|Success", ack);
        Assert.Equal("MSH|^~\\&|LIS|HOSP|AU480|LAB|20261214120000||ACK^A01|MSG7004|P|2.3|\rMSA|AA|MSG7004|Success",
            new MachineParseRawData().msgParser("ADT", "ADT", "A01", Header.Replace("MSG7001|P|2.3|", "MSG7004|P|2.3") + "\rEVN|A01\rPID|1|PT7004\rPV1|1|O", "analyser-13"));
        Assert.Equal(new object[] { "PT7001", "A01", message },
            StandInFixture.Query("SELECT PATIENT_ID, MSG_EVENT_TYPE, ORIGINAL_MSG FROM HL7_MSG WHERE SEND_SYS_NAME = @p0", "analyser-14").Rows[0].ItemArray);
    }

    [Fact]
    public void MessageIsAnsweredByItsIdAndShape()
    {
        MachineParseRawData parser = new MachineParseRawData();

        // Here \\r is a backslash followed by r, not a carriage return, so the message is a single
        // line. It is answered with "", yet one row is still stored.
        Assert.Equal("", parser.msgParser("ORU", "ORU", "R01", Header + "\\rEVN|A01\\rPID|1|PT7002\\rOBX|1", "analyser-15"));
        Assert.Equal(1, StandInFixture.Query("SELECT * FROM HL7_MSG WHERE SEND_SYS_NAME = @p0", "analyser-15").Rows.Count);
        Assert.StartsWith("MSH|^~\\&|LIS|HOSP|AU480|LAB|20261214120000||ACK^A01|MSG7001|P|2.3|\rMSA|AR|MSG7001|Rejected : ",
            parser.msgParser("ADT", "ADT", "A01", Header + "\nEVN|A01\nPID|1|PT7003", "analyser-16"));
        Assert.StartsWith("Invalid Message Format. Not having valid MSH Segment.", parser.msgParser("ADT", "ADT", "A01", "MSH|^~\\&", "analyser-16"));
        Assert.Equal(0, StandInFixture.Query("SELECT * FROM HL7_MSG WHERE SEND_SYS_NAME = @p0", "analyser-16").Rows.Count);
    }

    [Fact]
    public void ResultLineIsSavedWithTheProceduresAnswer()
    {
        Assert.Equal("S", new MachineSDB().saveResults(Line("400001", "150")));
        Assert.Equal("150", new Service().GetBarcode_results("400001", 1).Tables[0].Rows[0]["RESULT_VALUE"]);
    }

    [Fact]
    public void ResultLineWithoutBarcodeOrValueRunsNothing()
    {
        MachineSDB db = new MachineSDB();
        Assert.Equal("S", db.saveResults(Line("400003", "150")));
        // An empty barcode or an empty value gives an answer other than "S", and the query below
        // finds no row for either barcode.
        Assert.NotEqual("S", db.saveResults(Line("", "150")));
        Assert.NotEqual("S", db.saveResults(Line("400002", "")));
        Assert.Equal(0, StandInFixture.Query("SELECT * FROM LAB_RESULTS WHERE BARCD IN (@p0, @p1)", "", "400002").Rows.Count);
    }
}
