/*
 * Tests the kroll service against the test API server and the sample data. The first test sets the
 * SmartKroll registry values, seeds kroll_queue.json, runs one timer pass of SmartKrollMgr and
 * reads the queue file back to see which rows were answered and with what. The other tests check
 * that a pass with no user makes no call, and call the facility and prescription lookups directly.
 */
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;
using SmartKrollService;
using SRHKRollLib;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, so these never overlap the other
    /// service tests that share the same files and registry.
    /// </summary>
    [Collection("services")]
    public class SmartKrollServiceTests
    {
        private readonly TestEnvironment env;

        public SmartKrollServiceTests(TestEnvironment env)
        {
            this.env = env;
        }

        [Fact]
        public void TimerAnswersEachKrollRequestFromTheDatabase()
        {
            env.SetRegistry("SmartKroll", "user_name", "kroll", "store_code", "S100", "machine_id", "M1");
            // the sample queue, after a type 4 row with no patients named, and with a type 0 row again at its end
            JArray queue = JArray.Parse(File.ReadAllText(Path.Combine(TestEnvironment.Data, "kroll_queue.json")));
            // After the insert and the add, the queue holds the empty-meta_info row at 0, the four
            // sample rows at 1 to 4 and the copy of the first sample row at 5.
            JToken unreadable = queue[3].DeepClone(), again = queue[0].DeepClone();
            unreadable["id"] = "9"; unreadable["meta_info"] = ""; again["id"] = "5";
            queue.Insert(0, unreadable);
            queue.Add(again);
            env.SetQueue("kroll_queue.json", queue);
            TestEnvironment.Tick(new SmartKrollMgr());

            // Skip(1) drops the row with empty meta_info, so rows[0] to rows[3] are the sample
            // rows and rows[4] is the copy added at the end.
            JObject[] rows = env.Queue("kroll_queue.json").Cast<JObject>().Skip(1).ToArray();
            // The row whose meta_info is empty is expected to stay pending, while every other row
            // is expected to be marked done.
            Assert.Equal("pending", (string)env.Queue("kroll_queue.json")[0]["status"]);
            Assert.All(rows, row => Assert.Equal("done", (string)row["status"]));
            // The repeated first row is expected to come back with an empty patient_data.
            Assert.Equal("", (string)rows[4]["patient_data"]);
            Assert.Contains("<Name>Maple Grove Care</Name>", (string)rows[0]["facility_data"]);
            // no ref_facility_code: found by name, with its patients
            Assert.Contains("<Name>Lakeview Manor</Name>", (string)rows[1]["facility_data"]);
            Assert.Contains("<FirstName>Grace</FirstName>", (string)rows[1]["patient_data"]);
            // type 3: every prescription of the facility
            Assert.Equal(new[] { 5001, 5002, 5003 }, JArray.Parse((string)rows[2]["patient_data"]).Select(rx => (int)rx["RxNum"]));
            // type 4: the prescriptions of each patient named in meta_info
            JArray perPatient = JArray.Parse((string)rows[3]["patient_data"]);
            Assert.Equal("102", (string)perPatient[1]["patient_id"]);
            Assert.Equal("Ramipril", (string)perPatient[1]["rxdata"][0]["DrugName"]);
            Assert.Equal("M1", (string)rows[3]["machine_id"]);
            // The pass is also expected to write the fetched prescriptions into this log file.
            Assert.Contains("Ramipril", File.ReadAllText("c:/logs/Rx.txt"));
        }

        [Fact]
        public void NothingIsFetchedWithoutAKrollUser()
        {
            env.SetRegistry("SmartKroll", "user_name", "", "store_code", "S100");
            // Calls() gives the text of the API call log, so an unchanged length after the tick
            // means the pass made no call at all.
            int calls = env.Calls().Length;
            TestEnvironment.Tick(new SmartKrollMgr());
            Assert.Equal(calls, env.Calls().Length);
        }

        [Fact]
        public void UnknownFacilityNameHasNoId()
        {
            // A known facility name gives its id (2 in the sample data), and an unknown one gives
            // 0 rather than an exception.
            Assert.Equal(2, new FacilityInfo().GetFacilityID("Lakeview Manor"));
            Assert.Equal(0, new FacilityInfo().GetFacilityID("Nowhere"));
        }

        [Fact]
        public void PrescriptionsStayWithinTheFacility()
        {
            // Patient 201 together with facility 1 is expected to give the empty JSON array, with
            // no rows from another facility.
            Assert.Equal("[]", new PatientInfo().GetRXInfo(201, 1));
        }
    }
}
