// Stand-in for PIPINGCCIF, the server interface of the outside design tool, a calculation program
// that cannot be had. BeginServer starts a listener on this machine (loopback) at the given port.
// For each connection it reads one request in the form Misaro's BlackBoxXmlConverter writes
// (DT/Project/RefSystem/Unit), answers in the form Misaro's DesignToolResponse reads and closes the
// connection, which ends the reading in DesignToolInterface.SendRequest.
//
// The answer holds only what follows from the request itself. For each refrigerant system: whether
// every indoor unit is connected through its parent units to the outdoor unit, whether there is at
// least one indoor unit, and whether the capacity codes of the indoor units together stay within the
// outdoor unit's capacity code times the project's MaxCapacity percentage. The stand-in knows no
// pipe, height or refrigerant tables: the pipe length and height checks are answered with "-" (not
// available) and no refrigerant charge and no corrected capacities are given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace PIPINGCCIF
{
    public static class IF
    {
        /// <summary>
        /// Error code of the answer to a request that is no DT document.
        /// </summary>
        private const int ErrorCodeUnreadableRequest = 1;

        private static readonly object _lock = new object();
        private static TcpListener _listener;

        /// <summary>
        /// Starts the server on the loopback address at the given port. Returns true when it runs,
        /// also when it was running already, and false when the port cannot be taken. The
        /// stand-in computes with the numbers of the request as they come, so it keeps neither the
        /// frequency nor the units.
        /// </summary>
        public static bool BeginServer(string frequency, string temperatureUnit, string refrigerantChargeUnit, string lengthUnit, string capacityUnit, int port)
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    return true;
                }

                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                }
                catch (SocketException)
                {
                    return false;
                }

                _listener = listener;
                new Thread(() => Serve(listener)) { IsBackground = true, Name = "PIPINGCCIF" }.Start();
                return true;
            }
        }

        /// <summary>
        /// Stops the server. Stopping the listener ends its thread.
        /// </summary>
        public static void EndServer()
        {
            lock (_lock)
            {
                _listener?.Stop();
                _listener = null;
            }
        }

        private static void Serve(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException || e is ObjectDisposedException)
                {
                    // EndServer stopped the listener.
                    return;
                }

                using (client)
                {
                    try
                    {
                        // A client that sends no complete request does not hold up the next one.
                        client.ReceiveTimeout = 10000;
                        NetworkStream stream = client.GetStream();
                        byte[] answer = Answer(ReadRequest(stream));
                        stream.Write(answer, 0, answer.Length);
                    }
                    catch (IOException)
                    {
                        // The client went away or sent nothing in time.
                    }
                }
            }
        }

        /// <summary>
        /// Reads until the received text is a whole XML document, because the client sends its
        /// request without closing its side, or until the client closes. Returns null when the
        /// text does not become a document.
        /// </summary>
        private static XmlDocument ReadRequest(NetworkStream stream)
        {
            var received = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    received.Write(buffer, 0, count);
                }

                // The request starts with the byte order mark.
                string text = Encoding.UTF8.GetString(received.ToArray()).TrimStart('\uFEFF').TrimEnd();
                if (text.EndsWith(">"))
                {
                    try
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(text);
                        return doc;
                    }
                    catch (XmlException)
                    {
                        // Not complete yet.
                    }
                }

                if (count == 0)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Answers with one Project for each Project of the request, each with its Result and its
        /// refrigerant systems.
        /// </summary>
        private static byte[] Answer(XmlDocument request)
        {
            var projects = request?.SelectNodes("DT/Project")?.OfType<XmlNode>().ToList() ?? new List<XmlNode>();

            // Encoding.UTF8 starts the answer with the byte order mark, which DesignToolResponse
            // removes before it reads the XML.
            var answer = new MemoryStream();
            using (var w = XmlWriter.Create(answer, new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 }))
            {
                w.WriteStartElement("DT");
                if (projects.Count == 0)
                {
                    w.WriteStartElement("Project");
                    WriteResult(w, ErrorCodeUnreadableRequest);
                    w.WriteEndElement();
                }

                foreach (XmlNode project in projects)
                {
                    w.WriteStartElement("Project");
                    WriteResult(w, 0);

                    double maxCapacity = ParseNumber(project.SelectSingleNode("CapacitySetting")?.Attributes?["MaxCapacity"]?.Value);
                    foreach (XmlNode refSystem in project.SelectNodes("RefSystem"))
                    {
                        WriteRefSystem(w, refSystem, maxCapacity);
                    }

                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }

            return answer.ToArray();
        }

        private static void WriteResult(XmlWriter w, int errorCode)
        {
            w.WriteStartElement("Result");
            w.WriteAttributeString("ErrorCode", errorCode.ToString(CultureInfo.InvariantCulture));
            w.WriteEndElement();
        }

        private static void WriteRefSystem(XmlWriter w, XmlNode refSystem, double maxCapacity)
        {
            var units = refSystem.SelectNodes("Unit").OfType<XmlNode>().ToList();
            var unitsById = new Dictionary<string, XmlNode>();
            foreach (var unit in units)
            {
                string id = Attribute(unit, "ID");
                if (id != null)
                {
                    unitsById[id] = unit;
                }
            }

            XmlNode outdoorUnit = units.FirstOrDefault(u => Attribute(u, "Model") == "Outdoor");
            var indoorUnits = units.Where(u => Attribute(u, "Model") == "Indoor").ToList();

            w.WriteStartElement("RefSystem");
            w.WriteAttributeString("ID", Attribute(refSystem, "ID") ?? "0");

            w.WriteStartElement("PipeLength");
            foreach (var check in new[] { "LengthTotal", "LengthFarAllow", "LengthFarEquiv", "LengthFarAfterAllow", "LengthFarAfterEquiv" })
            {
                w.WriteAttributeString(check, "-");
            }
            w.WriteEndElement();

            w.WriteStartElement("HeightLimitation");
            foreach (var check in new[] { "OutdoorOutdoor", "OutdoorIndoor", "IndoorIndoor", "BCControllerIndoor", "BCControllerBCSlaveController" })
            {
                w.WriteAttributeString(check, "-");
            }
            w.WriteEndElement();

            w.WriteStartElement("ConnectionStatus");
            bool connected = outdoorUnit != null && indoorUnits.All(u => ReachesOutdoorUnit(u, unitsById));
            w.WriteAttributeString("OutdoorIndoor", connected ? "OK" : "NG");

            // The capacity is checked only when the outdoor unit's and every indoor unit's
            // capacity code and the MaxCapacity percentage are known.
            double outdoorCode = outdoorUnit != null ? CapacityCode(outdoorUnit) : double.NaN;
            double indoorCodes = indoorUnits.Sum(u => CapacityCode(u));
            string capacity = "-";
            if (!double.IsNaN(outdoorCode) && !double.IsNaN(indoorCodes) && !double.IsNaN(maxCapacity))
            {
                capacity = indoorCodes <= outdoorCode * maxCapacity / 100 ? "OK" : "NG";
            }
            w.WriteAttributeString("Capacity", capacity);

            w.WriteAttributeString("IndoorQuantity", indoorUnits.Count >= 1 ? "OK" : "NG");
            w.WriteAttributeString("IndoorQuantityMin", "1");
            w.WriteEndElement();

            w.WriteEndElement();
        }

        /// <summary>
        /// Follows ParentUnitID from unit to unit. False when a parent is missing from the system or
        /// the chain runs in a circle.
        /// </summary>
        private static bool ReachesOutdoorUnit(XmlNode unit, Dictionary<string, XmlNode> unitsById)
        {
            var visited = new HashSet<XmlNode>();
            while (unit != null && visited.Add(unit))
            {
                if (Attribute(unit, "Model") == "Outdoor")
                {
                    return true;
                }

                string parentId = Attribute(unit, "ParentUnitID");
                unit = parentId != null && unitsById.TryGetValue(parentId, out var parent) ? parent : null;
            }

            return false;
        }

        /// <summary>
        /// The capacity code is UnitCapacity when it is set, else the first number in the model
        /// name after its dash (or in the whole name, if it has none), as the names are built
        /// from series, code and suffix. NaN when there is none.
        /// </summary>
        private static double CapacityCode(XmlNode unit)
        {
            double code = ParseNumber(Attribute(unit, "UnitCapacity"));
            if (code > 0)
            {
                return code;
            }

            string name = Attribute(unit, "ModelName") ?? "";
            int dash = name.IndexOf('-');
            string rest = dash >= 0 ? name.Substring(dash + 1) : name;
            string digits = new string(rest.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            return digits.Length > 0 ? ParseNumber(digits) : double.NaN;
        }

        private static string Attribute(XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value;
        }

        /// <summary>
        /// The request writes its numbers in the culture the user chose, so a decimal comma is
        /// read as a point. NaN when there is no number.
        /// </summary>
        private static double ParseNumber(string value)
        {
            return value != null && double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
                ? result
                : double.NaN;
        }
    }
}
