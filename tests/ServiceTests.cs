using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// xUnit runs the classes of one collection one at a time, so these tests never run alongside
/// Hl7Tests.
/// </summary>
[Collection("stand-in")]
public class ServiceTests
{
    Service _service = new Service();

    /// <summary>
    /// Returns the values of one column of the first table as strings, so DBNull becomes "". A
    /// table with no rows gives an empty array, which is what Assert.Empty checks.
    /// </summary>
    static string[] Column(DataSet ds, string name)
    {
        return ds.Tables[0].Rows.Cast<DataRow>().Select(row => row[name].ToString()).ToArray();
    }

    [Fact]
    public void KnownMachineGetsTheConfiguredConnectionString()
    {
        // An unknown machine gets the text "Invalid Request" rather than null or an exception.
        Assert.Equal("Data Source=lis-db;Initial Catalog=LIS;User ID=analyser;Password=analyser", _service.SqlConnectionString(1, "MC001"));
        Assert.Equal("Invalid Request", _service.SqlConnectionString(1, "MC002"));
    }

    [Fact]
    public void MachineSettingsListTheMachine()
    {
        Assert.Equal(new[] { "OlympusAU480" }, Column(_service.machine_Settings(1), "MACHINE_NAME"));
        Assert.Equal(new[] { "MC001" }, Column(_service.GetAllMachineId("1"), "MACHINE_ID"));
    }

    [Fact]
    public void LogInGivesANewSessionAndItsIds()
    {
        int session;
        string msg;
        int grp, org, loc, usr;
        string rec;

        int returned = _service.getSessionid("labuser", "lab123", "MC001", "1.0", out session, out msg);
        Assert.Equal(new object[] { session, "" }, new object[] { returned, msg });
        // A session id of 1 means failure: with a wrong password, getSessionid answers 1 and
        // "Invalid password".
        Assert.True(session > 1);

        Assert.Equal(1, _service.getall_ids(session, out grp, out org, out loc, out usr, out rec));
        Assert.Equal(new object[] { 1, 1, 1, 1, "A" }, new object[] { grp, org, loc, usr, rec });
    }

    [Fact]
    public void OrdersOfABarcodeAreTheMappedTests()
    {
        Assert.Equal(1, _service.InsertMapping("ORD01", "1", "CHOL", "Cholesterol", "P001", "1", "2", "N", "", "N", "Y", "Y", 1));

        Assert.Equal(new[] { "P001" }, Column(_service.GetBarcodeDetails("100001", "ORD01", 1), "PARAM_CD"));
        // The last argument picks the rows: 1 gives the mapped test, and 2 gives none.
        DataSet bi = _service.GetBarcodeDetails_BiDirection("100001", "ORD01", 1, 1);
        Assert.Equal(new[] { "COLLECTION_NO", "SERVICE_CD", "SERVICE_DESC", "FORMAT_CD", "PARAM_CD", "PARAM_DESC", "REF_TYPE", "DISPLAY_NAME" },
            bi.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
        Assert.Equal(new[] { "Asha Rao" }, Column(bi, "DISPLAY_NAME"));
        Assert.Empty(Column(_service.GetBarcodeDetails_BiDirection("100001", "ORD01", 1, 2), "PARAM_CD"));
        Assert.Equal(new[] { "Asha Rao" }, Column(_service.GetPatientDetails("100001", 1, "ORD01"), "DISPLAY_NAME"));
    }

    [Fact]
    public void ResultEntryIsCountedListedAndMarkedDone()
    {
        Assert.Equal(1, _service.InsertResultlabbarcd("200001", "Asha Rao", "S001", "Lipid profile", "Cholesterol", "P001", "1",
            "F01", "182", "RES01", "", "", "ok", "", "", "", 1, "1-04"));
        Assert.Equal(1, _service.Getlabbarcdcount("200001", "RES01", 1));

        // Marks the result done, which is why STATUS reads "1" below.
        Assert.Equal(1, _service.InsertResultlabbarcd1("200001", "1", 1, "RES01", 1));
        DataRow result = _service.GetBarcode_results("200001", 1).Tables[0].Rows[0];
        Assert.Equal(new object[] { "182", "1" }, new[] { result["RESULT_VALUE"], result["STATUS"] });

        Assert.Equal(1, _service.LIS_LAB_ERROR_RESULTS("200002", "Asha Rao", "XX", "S001", 2, "5.5", "XX9", "RES01"));
        Assert.Equal("5.5", StandInFixture.Query("SELECT RESULT_VALUE FROM LIS_LAB_ERROR_RESULTS WHERE BARCD = @p0", "200002").Rows[0][0]);
    }

    [Fact]
    public void MicrobiologyResultAndCardAreStored()
    {
        Assert.Equal(1, _service.InsertBactResultS("200003", "Asha Rao", "S009", "Culture", "Organism", "P090", "1", "F09", "Growth",
            "VITEK", "R", "Ampicillin", "ECOLI", "ESBL", "", "Urine. culture", "C123", "AST. N280", "E. coli", "Urine", 1));
        Assert.Equal(1, _service.InsertBactResultS0("200003", "1", "VITEK", "C123", "AST. N280", 1));

        DataRow row = StandInFixture.Query("SELECT ANTIBIOTIC, RESIST, CULTURE FROM BACT_LAB_RESULTS WHERE BARCD = @p0", "200003").Rows[0];
        // The stored values lose their ". ", so "Urine. culture" becomes "Urineculture" and "AST.
        // N280" becomes "ASTN280".
        Assert.Equal(new object[] { "Ampicillin", "R", "Urineculture" }, row.ItemArray);
        Assert.Equal("ASTN280", StandInFixture.Query("SELECT CARDTYPE FROM BACT_CARDS WHERE BARCODE = @p0", "200003").Rows[0][0]);
    }

    [Fact]
    public void MappingsAreListedCountedAndSteppedThrough()
    {
        Assert.Equal(1, _service.InsertMapping("MAP01", "1", "CHOL", "Chol", "P001", "1", "2", "N", "", "N", "Y", "Y", 1));
        Assert.Equal(1, _service.InsertMapping("MAP01", "2", "GLU", "Glucose", "P003", "1", "none", "N", "", "N", "Y", "N", 1));
        Assert.Equal(1, _service.InsertMapping("MAP01", "1", "CHOL", "Cholesterol", "P001", "1", "2", "N", "", "N", "Y", "Y", 1));

        DataSet mappings = _service.DataSetMappFill(1, "MAP01");
        Assert.Equal(new[] { "ANA_PARAM_CODE", "ANA_PARAM_NAME", "HIMS_PARAM_CODE", "DILUTION_FACTOR", "DECIMAL_PLACES", "FIXED_STATUS",
            "FIXED_VALUE", "FORMULA_STATUS", "TEST_STATUS", "RESULT_STATUS" },
            mappings.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
        Assert.Equal(new[] { "Cholesterol", "Glucose" }, Column(mappings, "ANA_PARAM_NAME"));
        // Only GLU is listed. It differs from CHOL in its dilution text "none" and in its
        // RESULT_STATUS, which is N. Addnewvalue then answers 2, the number of mappings.
        Assert.Equal(new[] { "GLU" }, Column(_service.DisplayValuesMpping(1, "MAP01"), "ANA_PARAM_CODE"));
        Assert.Equal(2, _service.Addnewvalue("MAP01"));
        Assert.Equal(new[] { "Y", "N" }, Column(_service.MappingStatus("MAP01"), "RESULT_STATUS"));
    }

    [Fact]
    public void ControlNamesAreListedAndTheirValuesStored()
    {
        Assert.Equal(1, _service.InsertControlnames("QC01", "LOT42", "Level 1", 1));

        Assert.Equal(new[] { "LOT42" }, Column(_service.GetAllControlnames("QC01"), "CONTROL_NAME"));
        Assert.Equal(new[] { "Level 1" }, Column(_service.GetControlLot(1, "QC01"), "LOT_DESC"));
        Assert.Equal(1, _service.ControldataInsertResult("L1", "LOT42", "5.4", "P001", "QC01", 1));
        Assert.Equal("5.4", StandInFixture.Query("SELECT CONTROL_VALUE FROM LIS_CONTROLDATA WHERE ANALYSER_ID = @p0", "QC01").Rows[0][0]);
    }

    [Fact]
    public void QueuedBarcodeIsListedUntilItsResultsAreDone()
    {
        Assert.Equal(1, _service.InsertSamplePrgm("300001", "P1", "SP01", 1));
        Assert.Equal("P1", StandInFixture.Query("SELECT SAMPLE_PROGRAM FROM LIS_SAMPLEPROGRAM WHERE ANALYSERID = @p0", "SP01").Rows[0][0]);

        Assert.Equal(1, _service.InsertlisSampleTests("300001", "SP01", 1, "1-04", "Asha Rao", "CHOL", "Cholesterol"));
        Assert.Equal(new[] { "1-04" }, Column(_service.GetViewbarcodeList(1, "SP01"), "POSITION"));
        _service.InsertResultlabbarcd1("300001", "1", 1, "SP01", 1);
        // Once its result is marked done, the queued barcode drops out of the list.
        Assert.Empty(Column(_service.GetViewbarcodeList(1, "SP01"), "POSITION"));
    }

    [Fact]
    public void RawDataIsStoredAndWrittenToTheResultFolder()
    {
        _service.rawdata("R|1|^^^GLU|98", "100001", "RAW01", "R");
        Assert.Equal("R|1|^^^GLU|98", StandInFixture.Query("SELECT RECIVEDATA FROM MACHINEDATA WHERE MACHINE = @p0", "RAW01").Rows[0][0]);

        // The answer is spelled "Successfuly". The decoded text is stored, and it is also written
        // with a trailing newline to the single file under Results whose name contains
        // AU480_RR_RAW01.
        Assert.Equal("Successfuly", _service.MachineRawData(Convert.ToBase64String(Encoding.ASCII.GetBytes("H|raw text")), "RAW01", 1, "AU480"));
        Assert.Equal("H|raw text", StandInFixture.Query("SELECT RECIVEDATA FROM MACHINE_RAW_DATA WHERE MACHINE = @p0", "RAW01").Rows[0][0]);
        string file = Directory.GetFiles("Results", "*AU480_RR_RAW01*").Single();
        Assert.Equal("H|raw text" + Environment.NewLine, File.ReadAllText(file));
    }

    [Fact]
    public void CommunicationStateIsTheLastSwitch()
    {
        Assert.Equal(1, _service.Communicationmachineon("host-1", "ON", "", "COM01"));
        Assert.Equal(1, _service.Communicationmachineoff("host-1", "OFF", "stopped", "COM01"));

        DataTable state = StandInFixture.Query("SELECT INTERFACE_ON_EXEC, HOSTPC FROM LIS_COMMUNICATION WHERE ANALYSER_NAME = @p0", "COM01");
        // Single fails if switching on and then off left two rows, so the switch must update
        // COM01's one row.
        Assert.Equal(new object[] { "OFF", "host-1" }, state.Rows.Cast<DataRow>().Single().ItemArray);
    }

    [Fact]
    public void ComponentsAreListed()
    {
        Assert.Equal(new[] { "Serum", "Whole blood" }, Column(_service.GetComponents(), "component_name"));
    }

    [Fact]
    public void ErrorLogAppendsBothTextsToTheDayFile()
    {
        // The Guids make both texts unique, so Contains finds this call's lines even in a day file
        // that already holds earlier entries.
        string first = "first " + Guid.NewGuid(), second = "second " + Guid.NewGuid();

        _service.ErrorLog(first, second);

        string text = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "LogDataI/" + DateTime.Now.ToString("dd-MMM-yyyy") + ".txt");
        Assert.Contains(" : " + first + Environment.NewLine, text);
        Assert.Contains(" : " + second + Environment.NewLine, text);
    }

    [Fact]
    public void RejectedRequestsGetTheCodesOwnAnswer()
    {
        int session;
        string msg;

        Assert.Equal("Invalid Request", _service.SqlConnectionString(99, "MC001"));
        Assert.Equal(1, _service.getSessionid("labuser", "wrong", "MC001", "1.0", out session, out msg));
        Assert.Equal(new object[] { 1, "Invalid password" }, new object[] { session, msg });
    }

    [Fact]
    public void RawDataThatIsNotBase64Throws()
    {
        // Text that is not Base64 makes MachineRawData throw, and nothing is stored for RAW02.
        Assert.Throws<FormatException>(() => _service.MachineRawData("not base64!", "RAW02", 1, "AU480"));
        Assert.Equal(0, StandInFixture.Query("SELECT * FROM MACHINE_RAW_DATA WHERE MACHINE = @p0", "RAW02").Rows.Count);
    }

    [Fact]
    public void EachCallGivesItsConnectionBack()
    {
        Service service = new Service();
        int session;
        string msg;
        // With a pool of one connection, any call that kept its connection open would make the
        // next open wait for it and time out after 2 seconds. The second round of calls would then
        // fail.
        service.cStr += ";Max Pool Size=1;Connect Timeout=2";

        for (int call = 0; call < 2; call++)
        {
            Assert.NotNull(service.machine_Settings(1));
            Assert.True(service.getSessionid("labuser", "lab123", "MC001", "1.0", out session, out msg) > 1);
            Assert.Equal(1, service.InsertResultlabbarcd("200009", "Asha Rao", "S001", "Lipid profile", "Cholesterol", "P001", "1",
                "F01", "182", "POOL1", "", "", "", "", "", "", 1, "1-04"));
            Assert.NotNull(service.GetBarcodeDetails("100001", "POOL1", 1));
            Assert.NotNull(service.GetPatientDetails("100001", 1, "POOL1"));
            Assert.Equal(1, service.InsertMapping("POOL1", "1", "CHOL", "Cholesterol", "P001", "1", "2", "N", "", "N", "Y", "Y", 1));
            Assert.Equal(1, service.Addnewvalue("POOL1"));
            Assert.NotNull(service.MappingStatus("POOL1"));
            service.rawdata("R|1", "100001", "POOL1", "R");
        }
        Assert.Equal(2, StandInFixture.Query("SELECT * FROM MACHINEDATA WHERE MACHINE = @p0", "POOL1").Rows.Count);
    }

    [Fact]
    public void FailingProcedureAnswersWhatTheCatchSays()
    {
        // A null analyser code makes InsertMapping answer 0 instead of throwing.
        Assert.Equal(0, _service.InsertMapping(null, "1", "CHOL", "Cholesterol", "P001", "1", "2", "N", "", "N", "Y", "Y", 1));

        // Port 1 on the local machine, where no server is expected to listen. The connection
        // fails, and GetBarcodeDetails gives null.
        _service.cStr = "Data Source=127.0.0.1,1;Connect Timeout=1;User ID=lis;Password=lis";
        Assert.Null(_service.GetBarcodeDetails("100001", "ORD01", 1));
    }
}
