/*
 * Tests how DesignToolResponse reads the design tool's XML answer, and runs the TCP server that
 * DesignToolInterface starts from end to end. The parsing tests feed hand-built answers that start
 * with the byte order mark and check error codes, the per-system check dictionaries, refrigerant
 * charges and unit capacities. Request builds a plan request with XmlWriter through the Unit
 * helper. The server test sends that request over a socket, reads until the server closes the
 * connection and parses the reply. It starts and ends the server itself and checks ServerState in
 * both states.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Misaro.BlackBoxCommunication;
using Xunit;

namespace Misaro.Tests
{
    public class DesignToolTests
    {
        // Every answer starts with the byte order mark, as the design tool's UTF-8 answer does.
        private const string Bom = "\uFEFF";

        /// <summary>
        /// Sorting the keys lets the assertions compare against a fixed array whatever order the
        /// dictionary keeps.
        /// </summary>
        private static string[] NotGoodKeys(System.Collections.Generic.Dictionary<string, DTCheckValue> checks)
        {
            // PlanValidator reports the keys whose value is NotGood.
            return checks.Where(c => c.Value == DTCheckValue.NotGood).Select(c => c.Key).OrderBy(k => k).ToArray();
        }

        [Fact]
        public void Response_WithResults_ReadsChecksChargesAndUnitCapacities()
        {
            // System 3 carries every section and system 4 none, so one answer covers both the
            // filled and the default results.
            string xml = Bom + "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<DT><Project><Result ErrorCode=\"0\"/>" +
                "<RefSystem ID=\"3\">" +
                "<RefrigerantCharge AdditionalRefrigerantCharge=\"2.4\" FactoryRefrigerantCharge=\"10.8\"/>" +
                "<PipeLength LengthTotal=\"OK\" LengthFarAllow=\"NG\" LengthFarEquiv=\"-\" LengthFarAfterAllow=\"ng\"/>" +
                "<HeightLimitation OutdoorIndoor=\"NG\" IndoorIndoor=\"OK\" IntermediatePressureSensor=\"True\"/>" +
                "<ConnectionStatus OutdoorIndoor=\"OK\" Capacity=\"NG\" IndoorCapacityMin=\"50\" IndoorCapacityMax=\"130\" IndoorQuantityMin=\"1\" IndoorQuantityMax=\"26\"/>" +
                "<Unit ID=\"5\"><Capacity CoolingTotalCapacity=\"5.6\" CoolingSensibleCapacity=\"4.1\" HeatingCapacity=\"6.3\"/></Unit>" +
                "<Unit ID=\"6\"/>" +
                "<Unit ID=\"-7\"><Capacity CoolingTotalCapacity=\"1\"/></Unit>" +
                "<Unit ID=\"8\"><Capacity HeatingCapacity=\"2.5\"/></Unit>" +
                "</RefSystem>" +
                "<RefSystem ID=\"4\"/>" +
                "</Project></DT>";

            var response = new DesignToolResponse("<request/>", xml);

            Assert.Equal(0, response.ErrorCode);
            Assert.Equal("<request/>", response.RequestXml);
            // RefSystems keeps document order, 3 then 4.
            Assert.Equal(new[] { 3, 4 }, response.RefSystems.Select(r => r.Id).ToArray());

            RefSystemResult rs = response.RefSystems[0];
            Assert.Equal(2.4, rs.AdditionalRefrigerantCharge);
            Assert.Equal(10.8, rs.FactoryRefrigerantCharge);

            // "OK", "NG" and "-" are kept; any other text ("ng") gives no entry.
            Assert.Equal(new[] { "LengthFarAllow", "LengthFarEquiv", "LengthTotal" }, rs.PipeLength.Keys.OrderBy(k => k).ToArray());
            // "-" maps to NotAvailable, "NG" to NotGood and "OK" to Ok.
            Assert.Equal(DTCheckValue.NotAvailable, rs.PipeLength["LengthFarEquiv"]);
            Assert.Equal(new[] { "LengthFarAllow" }, NotGoodKeys(rs.PipeLength));
            Assert.Equal(new[] { "OutdoorIndoor" }, NotGoodKeys(rs.HeightLimitation));
            Assert.Equal(new[] { "Capacity" }, NotGoodKeys(rs.ConnectionStatus));
            // The named properties read single keys from the dictionaries; a key the answer lacks,
            // such as OutdoorOutdoor or IndoorQuantity, reads as NotAvailable instead of throwing.
            Assert.Equal(DTCheckValue.Ok, rs.HeightLimitation_IndoorIndoor);
            Assert.Equal(DTCheckValue.NotAvailable, rs.HeightLimitation_OutdoorOutdoor);
            Assert.Equal(DTCheckValue.NotAvailable, rs.ConnectionStatus_IndoorQuantity);
            // The text "True" is read as a boolean.
            Assert.True(rs.HeightLimitation_IntermediatePressureSensor);
            // The capacity and quantity limits are read as integers from ConnectionStatus.
            Assert.Equal(50, rs.ConnectionStatus_IndoorCapacityMin);
            Assert.Equal(130, rs.ConnectionStatus_IndoorCapacityMax);
            Assert.Equal(1, rs.ConnectionStatus_IndoorQuantityMin);
            Assert.Equal(26, rs.ConnectionStatus_IndoorQuantityMax);

            // Units need an unsigned ID and a Capacity child; missing capacities stay 0.
            Assert.Equal(new uint[] { 5, 8 }, rs.UnitCapacityValues.Keys.OrderBy(k => k).ToArray());
            // Unit 6 has no Capacity child and unit -7 has a negative ID, so only 5 and 8 get
            // entries; -7 is dropped even though it has a Capacity.
            Assert.True(rs.GetUnitCapacityValues(5, out double cooling, out double sensible, out double heating));
            Assert.Equal((5.6, 4.1, 6.3), (cooling, sensible, heating));
            Assert.True(rs.GetUnitCapacityValues(8, out cooling, out sensible, out heating));
            Assert.Equal((0.0, 0.0, 2.5), (cooling, sensible, heating));
            // For a unit without an entry the method returns false and sets all three outputs to
            // 0.
            Assert.False(rs.GetUnitCapacityValues(6, out cooling, out sensible, out heating));
            Assert.Equal((0.0, 0.0, 0.0), (cooling, sensible, heating));

            // A RefSystem with no child elements gives zero charges, empty dictionaries and
            // NotAvailable for the named checks.
            RefSystemResult empty = response.RefSystems[1];
            Assert.Equal(0, empty.AdditionalRefrigerantCharge);
            Assert.Empty(empty.PipeLength);
            Assert.Equal(DTCheckValue.NotAvailable, empty.ConnectionStatus_OutdoorIndoor);
        }

        [Fact]
        public void Response_WithErrorCode_KeepsTheCode_AndAnUnreadableCodeIsMinusOneWithoutResults()
        {
            // The same RefSystem goes into every answer, so only the Result element differs
            // between them.
            const string refSystem = "<RefSystem ID=\"2\"><ConnectionStatus OutdoorIndoor=\"NG\"/></RefSystem>";

            var withCode = new DesignToolResponse("", Bom + "<DT><Project><Result ErrorCode=\"7\"/>" + refSystem + "</Project></DT>");
            Assert.Equal(7, withCode.ErrorCode);
            Assert.Equal(DTCheckValue.NotGood, Assert.Single(withCode.RefSystems).ConnectionStatus_OutdoorIndoor);

            // An ErrorCode that is not an integer gives -1, and then no RefSystems are read even
            // though one is present.
            var unreadable = new DesignToolResponse("", Bom + "<DT><Project><Result ErrorCode=\"E7\"/>" + refSystem + "</Project></DT>");
            Assert.Equal(-1, unreadable.ErrorCode);
            Assert.Empty(unreadable.RefSystems);

            // Without a Result element the code stays 0 and the systems are read as usual.
            var noResult = new DesignToolResponse("", Bom + "<DT><Project>" + refSystem + "</Project></DT>");
            Assert.Equal(0, noResult.ErrorCode);
            Assert.Single(noResult.RefSystems);

            // An answer without the byte order mark keeps its first character and is read too.
            var withoutBom = new DesignToolResponse("", "<DT><Project><Result ErrorCode=\"7\"/>" + refSystem + "</Project></DT>");
            Assert.Equal(7, withoutBom.ErrorCode);
        }

        /// <summary>
        /// Writes a request the way BlackBoxXmlConverter.ExportPlan does (UTF-8 XmlWriter with the
        /// byte order mark, numbers in the design-tool culture). Its plan: system 1 with an outdoor
        /// unit of code 200, a branch and two indoor units (one with its own capacities), together
        /// 225 within 200 * 130 %; system 2 with an indoor unit whose parent is not in the system.
        /// </summary>
        private static string Request()
        {
            // de-DE writes decimals with a comma, so 12.5 goes out as "12,5".
            var culture = CultureInfo.GetCultureInfo("de-DE");
            using (var ms = new MemoryStream())
            {
                // With Encoding.UTF8 the writer emits the byte order mark first, and
                // Encoding.UTF8.GetString keeps it, so the returned string starts with U+FEFF like
                // the answers above.
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 }))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement("DT");
                    w.WriteStartElement("Project");
                    w.WriteAttributeString("Frequency", "50");
                    w.WriteAttributeString("TemperatureUnit", "Celsius");
                    w.WriteAttributeString("RefrigerantChargeUnit", "kg");
                    w.WriteAttributeString("LengthUnit", "m");
                    w.WriteAttributeString("CapacityUnit", "kW");
                    w.WriteStartElement("Property");
                    w.WriteAttributeString("Title1", "Büro Nord");
                    w.WriteEndElement();
                    w.WriteStartElement("CapacitySetting");
                    // bool.ToString gives the capitalised "False" in every culture.
                    w.WriteAttributeString("IndoorUnitOperate", false.ToString());
                    w.WriteAttributeString("MaxCapacity", 130.ToString(culture));
                    w.WriteEndElement();

                    w.WriteStartElement("RefSystem");
                    w.WriteAttributeString("ID", "1");
                    // Passing null as the parent leaves out ParentUnitID for the outdoor unit; the
                    // branch names it as parent, and both indoor units name the branch.
                    Unit(w, "10", "Outdoor", "PUHY-P200YNW-A", null, ("Height", 0d.ToString(culture)), ("PipeLengthA", 0d.ToString(culture)), ("BendA", "0"));
                    Unit(w, "20", "Branch", "CMY-Y102SS-G2", "10", ("PipeLength", 12.5.ToString(culture)), ("Bend", "2"));
                    // Unit 11 has UnitCapacity "0", and unit 12 has "125" plus its own cooling and
                    // heating capacities.
                    Unit(w, "11", "Indoor", "PEFY-P100VMA-E(Wired)", "20", ("UnitCapacity", "0"), ("Room", "Büro 1"));
                    Unit(w, "12", "Indoor", "PEFY-P125VMA-E(Wired)", "20", ("UnitCapacity", "125"),
                        ("AHUCapacityCooling", 14.5.ToString(culture)), ("AHUCapacityHeating", 16d.ToString(culture)));
                    w.WriteEndElement();

                    w.WriteStartElement("RefSystem");
                    w.WriteAttributeString("ID", "2");
                    Unit(w, "30", "Outdoor", "PUMY-P112VKM", null);
                    // Parent 99 is not a unit of system 2.
                    Unit(w, "31", "Indoor", "PKFY-P50VLM-E(Wired)", "99", ("UnitCapacity", "0"));
                    w.WriteEndElement();

                    // These close Project and DT; WriteEndDocument would close anything still
                    // open.
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndDocument();
                }

                // The bytes are read only after the writer is disposed, which flushes its buffer;
                // reading earlier could give a cut-off document.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Writes one Unit element; the extra attributes go out in the order given, before
        /// ParentUnitID.
        /// </summary>
        private static void Unit(XmlWriter w, string id, string model, string modelName, string parentId, params (string Name, string Value)[] attributes)
        {
            w.WriteStartElement("Unit");
            w.WriteAttributeString("ID", id);
            w.WriteAttributeString("Model", model);
            w.WriteAttributeString("ModelName", modelName);
            foreach (var (name, value) in attributes)
            {
                w.WriteAttributeString(name, value);
            }

            // A null parent leaves the attribute out altogether instead of writing an empty value.
            if (parentId != null)
            {
                w.WriteAttributeString("ParentUnitID", parentId);
            }

            w.WriteEndElement();
        }

        [Fact]
        public void StandIn_StartedByStartServer_AnswersARequestThatDesignToolResponseReads()
        {
            // StartServer calls IF.BeginServer on port 50000, the port SendRequest connects to.
            // SendRequest itself does not load under Mono (its catch shows the Notifier, a
            // UserControl), so the request goes the way it sends it: written without closing the
            // connection, read until the server closes it.
            DesignToolInterface.StartServer().Wait();
            // finally runs EndServer even when an assertion fails, so the server does not keep
            // running after the test.
            try
            {
                // The state is Running once the task from StartServer has finished.
                Assert.Equal(DesignToolServerState.Running, DesignToolInterface.ServerState);

                string request = Request();
                string answer;
                using (var client = new TcpClient("localhost", 50000))
                using (NetworkStream stream = client.GetStream())
                using (var received = new MemoryStream())
                {
                    // The 10-second receive timeout makes a server that never closes the
                    // connection fail the test instead of leaving CopyTo waiting forever.
                    client.ReceiveTimeout = 10000;
                    byte[] data = Encoding.UTF8.GetBytes(request);
                    stream.Write(data, 0, data.Length);
                    // CopyTo returns only when the server closes its side, so received then holds
                    // the whole answer.
                    stream.CopyTo(received);
                    // The decoded text keeps a leading U+FEFF if the server sent one.
                    answer = Encoding.UTF8.GetString(received.ToArray());
                }

                // The request text is passed in so the response can keep it as RequestXml.
                var response = new DesignToolResponse(request, answer);

                Assert.Equal(0, response.ErrorCode);
                // The answer holds both systems of the request, in their order.
                Assert.Equal(new[] { 1, 2 }, response.RefSystems.Select(r => r.Id).ToArray());
            }
            finally
            {
                DesignToolInterface.EndServer();
            }

            // Checked after finally, so it confirms that EndServer stopped the server.
            Assert.Equal(DesignToolServerState.NotRunning, DesignToolInterface.ServerState);
        }
    }
}
