/*
 * Tests the detector, location, command, XML and file operations of the client proxy endpoint
 * against the model read from BisServer.json. It also checks how line condition change callbacks
 * are split into packets. A command sent by one client must reach another client's detector
 * subscription as an OnLineConditionChanges callback, whose first argument is the array of
 * changes.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BisClientProxyInterfaces.Entities;
using BisClientProxyWcfContracts;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Xunit;

namespace BisClientProxyWcfServer.Tests
{
    [Collection("Program")]
    public class EntitiesTests
    {
        private static TestClient LoggedOn(string username = "operator", string password = "Secur1ty!")
        {
            // The caller owns and disposes the returned client.
            var client = new TestClient();
            client.Logon(username, password);
            return client;
        }

        private static LineConditionChangeNotification[] NextChange(TestClient client)
        {
            return (LineConditionChangeNotification[])client.WaitFor("OnLineConditionChanges")[0];
        }

        [Fact]
        public void CommandsReachSubscriptionsOfOtherClients()
        {
            using (var subscriber = LoggedOn())
            using (var commander = LoggedOn("manager", "M4nager#Bis"))
            {
                // Names not in the model are dropped: of the two names only one detector comes
                // back, with address 1.1.2.
                Detector[] detectors = subscriber.Proxy.SubscribeDetectorQualifiedNames(new[] { "HQ.GroundFloor.Door01", "Unknown.Detector" });
                Assert.Equal("1.1.2", Assert.Single(detectors).Address);

                // ExecuteCommand takes detector objects and ExecuteCommandForAddressIds takes
                // addresses. Either way the subscriber gets one notification carrying the new
                // state, first Open and then Closed.
                Assert.True(commander.Proxy.ExecuteCommand(detectors, "<Command Name=\"Open\"/>"));
                Assert.Equal("Open", Assert.Single(NextChange(subscriber)).State);
                Assert.True(commander.Proxy.ExecuteCommandForAddressIds(new[] { "1.1.2" }, "<Command Name=\"Close\"/>"));
                Assert.Equal("Closed", Assert.Single(NextChange(subscriber)).State);

                // The result is false for a detector the model does not know and for a command its
                // detector type does not list.
                Assert.False(commander.Proxy.ExecuteCommand(new[] { new Detector { FullName = "Unknown.Detector" } }, "<Command Name=\"Open\"/>"));
                Assert.False(commander.Proxy.ExecuteCommandForAddressIds(new[] { "1.1.2" }, "<Command Name=\"Test\"/>"));
            }
        }

        [Fact]
        public void DetectorsAndLocationsFollowThePermission()
        {
            using (var client = LoggedOn())
            {
                // Of each pair of addresses and links only the first comes back for this operator,
                // and the other is left out without a fault.
                Assert.Equal(new[] { "HQ.GroundFloor.Door01" }, client.Proxy.GetDetectorsByAddresses(new[] { "1.1.2", "9.9.9" }).Select(d => d.FullName));
                Assert.Equal(new[] { "HQ/0/FD01" }, client.Proxy.GetDetectorsByLinks(new[] { "HQ/0/FD01", "WH/MD01" }).Select(d => d.Link));
                Assert.Equal(new[] { "L1", "L2" }, client.Proxy.GetLocationsForOperator().Select(l => l.Identifier));
                // An empty array is answered with a fault, whereas GetCommandsXMLForAddressIds
                // below answers it with an empty string.
                Assert.Contains("cannot be null or empty", Assert.ThrowsAny<FaultException>(() => client.Proxy.GetDetectorsByAddresses(new string[0])).Message);
                Assert.Contains("cannot be null or empty", Assert.ThrowsAny<FaultException>(() => client.Proxy.GetDetectorsByLinks(new string[0])).Message);
                Assert.False(client.Proxy.IsMultiBisFeatureLicensed());
            }
        }

        [Fact]
        public void XmlDescribesTypesStatesAndCommands()
        {
            using (var client = LoggedOn())
            {
                Assert.Contains("<DetectorType Name=\"Door\">", client.Proxy.GetAllDetectorTypesAsXml());
                Assert.Contains("<State Name=\"FireAlarm\" Priority=\"1\"", client.Proxy.GetAllStateListAsXml());
                Assert.Contains("FullName=\"HQ.FirstFloor.FireDetector02\" Address=\"1.2.1\" State=\"FireAlarm\"", client.Proxy.GetAllStatesAsXml());
                string commands = client.Proxy.GetCommandsXMLForAddressIds(new[] { "1.1.2" });
                Assert.Contains("<Command Name=\"Open\" />", commands);
                // Only commands of the detector's type are listed: Open appears and Disable does
                // not.
                Assert.DoesNotContain("Disable", commands);
                Assert.Equal(string.Empty, client.Proxy.GetCommandsXMLForAddressIds(new string[0]));
            }
        }

        [Fact]
        public void SavedFilesAreConfirmedAndReadBack()
        {
            using (var client = LoggedOn())
            {
                client.Alarms.SubscribeAlarmMessages(client.Logon("operator", "Secur1ty!").WcfSession);
                // Saving is confirmed through OnSaveFileConfirmed carrying the request number 7,
                // and the bytes can then be read back under \Logbook_Referenced_Docs\ by the file
                // name.
                client.Proxy.SaveFileAsync(7, "report.png", new byte[] { 1, 2, 3 }, 1);
                Assert.Equal(7u, client.WaitFor("OnSaveFileConfirmed")[0]);
                Assert.Equal(new byte[] { 1, 2, 3 }, client.Proxy.GetFile("\\Logbook_Referenced_Docs\\report.png"));

                // An .exe name and a size of 5 MiB plus 2 bytes are both refused as not a valid
                // file, thrown at once as a fault instead of being confirmed later.
                Assert.Contains("is not a valid file", Assert.ThrowsAny<FaultException>(() => client.Proxy.SaveFileAsync(8, "tool.exe", new byte[1], 1)).Message);
                Assert.Contains("is not a valid file", Assert.ThrowsAny<FaultException>(() => client.Proxy.SaveFileAsync(9, "big.png", new byte[5 * 1024 * 1024 + 2], 1)).Message);
            }
        }

        [Fact]
        public void GetFileReadsRuntimeConfigAndChecksThePath()
        {
            // Files in Runtime_Config beside the program are read by their bare name.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime_Config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "layout.xml"), "<Layout/>");
            using (var client = LoggedOn())
            {
                Assert.Equal("<Layout/>", System.Text.Encoding.UTF8.GetString(client.Proxy.GetFile("layout.xml")));
                Assert.Contains("empty", Assert.ThrowsAny<FaultException>(() => client.Proxy.GetFile("")).Message);
                // A path with .. is refused, although BisServer.json does exist one level up.
                Assert.Contains("Invalid file path", Assert.ThrowsAny<FaultException>(() => client.Proxy.GetFile("..\\BisServer.json")).Message);
                Assert.Contains("not exist", Assert.ThrowsAny<FaultException>(() => client.Proxy.GetFile("missing.xml")).Message);
            }
        }

        [Fact]
        public void LineConditionChangesGoOutInNumberedPacketsOfThousand()
        {
            var callbacks = new TestClient();
            // The client is disposed at once and only its recorded callbacks are used. It is
            // handed as the callback receiver to a connection built directly over a new client
            // from the factory, without any logon.
            callbacks.Dispose();
            var connection = new WcfClientConnection(BisClientProxyFactory.Factory.CreateNewClient("test"), callbacks, "packets", "test");
            var notifications = Enumerable.Range(0, 2500).Select(i => new LineConditionChangeNotification { FullName = "D" + i }).ToArray();
            // 2500 changes are sent out as packets of 1000, 1000 and 500, numbered 0 to 2. The
            // next call continues the numbering with packet 3, holding one change.
            connection.OnLineConditionChanges(notifications, 0);
            connection.OnLineConditionChanges(notifications.Take(1).ToArray(), 0);
            // Packets may arrive out of order, so they are sorted by their number, argument 1,
            // before the sizes and numbers are compared.
            var packets = Enumerable.Range(0, 4).Select(i => callbacks.WaitFor("OnLineConditionChanges")).OrderBy(p => (int)p[1]).ToArray();
            Assert.Equal(new[] { 1000, 1000, 500, 1 }, packets.Select(p => ((LineConditionChangeNotification[])p[0]).Length));
            Assert.Equal(new[] { 0, 1, 2, 3 }, packets.Select(p => (int)p[1]));
            // Ends the connection that was created only for this test.
            connection.Shutdown();
        }
    }
}
