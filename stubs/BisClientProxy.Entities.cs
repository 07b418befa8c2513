// Stand-in for the maker's BisClientProxyImpl: the entities and documents of the BIS server stand-in (BisServer.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BisBase.Core;
using BisClientProxyInterfaces.Documents;
using BisClientProxyInterfaces.Entities;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyImpl
{
    public partial class BisClientProxy : IEntities, IDocuments
    {
        private OnLineConditionChanges _LineConditionHandler;
        private readonly HashSet<string> _SubscribedNames = new HashSet<string>();
        private int _LineConditionNotificationNb;

        public Detector[] SubscribeDetectorQualifiedNames(OnLineConditionChanges handler, string[] qualifiedNames)
        {
            lock (BisServer.Lock)
            {
                Detector[] detectors = BisServer.Model.Detectors.Where(d => qualifiedNames.Contains(d.FullName)).ToArray();
                _LineConditionHandler = handler;
                _SubscribedNames.UnionWith(detectors.Select(d => d.FullName));
                return detectors;
            }
        }

        /// <summary>The multi BIS feature is not licensed at this stand-in.</summary>
        public bool IsMultiBisFeatureLicensed()
        {
            return false;
        }

        public bool ExecuteCommand(Detector[] detectors, ICommandValue command)
        {
            return Execute(detectors.Select(d => d.FullName), d => d.FullName, command);
        }

        public bool ExecuteCommandForAddressIds(string[] addressIds, ICommandValue command)
        {
            return Execute(addressIds, d => d.Address, command);
        }

        /// <summary>Sets the state that the command sets on each detector, when all are known and accept the command.</summary>
        private bool Execute(IEnumerable<string> keys, Func<Detector, string> keyOf, ICommandValue command)
        {
            var changes = new List<Tuple<Detector, LineCondition>>();
            lock (BisServer.Lock)
            {
                BisModel model = BisServer.Model;
                foreach (string key in keys)
                {
                    Detector detector = model.Detectors.FirstOrDefault(d => keyOf(d) == key);
                    DetectorCommand detectorCommand = detector == null ? null
                        : BisServer.CommandsOf(detector).FirstOrDefault(c => c.Name == command.Name);
                    if (detectorCommand == null)
                        return false;
                    changes.Add(Tuple.Create(detector, model.States.First(s => s.Name == detectorCommand.State)));
                }
                if (changes.Count == 0)
                    return false;
                foreach (var change in changes)
                    change.Item1.State = change.Item2.Name;
            }
            DateTime timeChanged = DateTime.Now;
            LineConditionChangeNotification[] notifications = changes.Select(c => new LineConditionChangeNotification
            {
                FullName = c.Item1.FullName, Address = c.Item1.Address, State = c.Item2.Name, TimeChanged = timeChanged
            }).ToArray();
            foreach (BisClientProxy client in BisServer.ClientsNow())
                client.NotifyLineConditionChanges(notifications);
            foreach (var change in changes.Where(c => c.Item2.IsAlarm))
                RaiseAlarmMessage(change.Item1, change.Item2, timeChanged);
            return true;
        }

        private void NotifyLineConditionChanges(LineConditionChangeNotification[] notifications)
        {
            OnLineConditionChanges handler;
            LineConditionChangeNotification[] subscribed;
            int notificationNb;
            lock (BisServer.Lock)
            {
                handler = _LineConditionHandler;
                subscribed = notifications.Where(n => _SubscribedNames.Contains(n.FullName)).ToArray();
                notificationNb = _LineConditionNotificationNb++;
            }
            if (handler != null && subscribed.Length > 0)
                handler(subscribed, notificationNb);
        }

        public LocationDetails[] GetLocationDetails(string[] divisionIds, string permissionName)
        {
            return BisServer.Model.Locations.Where(l => divisionIds.Contains(l.Division) && BisServer.Permits(l.Division, permissionName)).ToArray();
        }

        public Detector[] GetDetectorsByLinks(string[] links, string permissionName)
        {
            return BisServer.Model.Detectors.Where(d => links.Contains(d.Link) && BisServer.Permits(BisServer.LocationOf(d).Division, permissionName)).ToArray();
        }

        public Detector[] GetDetectorsByAddresses(string[] addresses)
        {
            return BisServer.Model.Detectors.Where(d => addresses.Contains(d.Address)).ToArray();
        }

        public string GetAllDetectorTypesAsXml()
        {
            return new XElement("DetectorTypes", BisServer.Model.DetectorTypes.Select(t => new XElement("DetectorType", new XAttribute("Name", t.Name),
                t.Commands.Select(c => new XElement("Command", new XAttribute("Name", c.Name), new XAttribute("State", c.State)))))).ToString();
        }

        public string GetAllStateListAsXml()
        {
            return new XElement("StateList", BisServer.Model.States.Select(s => new XElement("State", new XAttribute("Name", s.Name),
                new XAttribute("Priority", s.Priority), new XAttribute("Text", s.Text), new XAttribute("IsAlarm", s.IsAlarm)))).ToString();
        }

        public string GetAllStatesAsXml()
        {
            return new XElement("States", BisServer.Model.Detectors.Select(d => new XElement("Detector", new XAttribute("FullName", d.FullName),
                new XAttribute("Address", d.Address), new XAttribute("State", d.State)))).ToString();
        }

        public string GetCommandsXMLForAddressIds(string[] addressIds)
        {
            return new XElement("Commands", BisServer.Model.Detectors.Where(d => addressIds.Contains(d.Address)).Select(d => new XElement("Detector",
                new XAttribute("Address", d.Address),
                BisServer.CommandsOf(d).Select(c => new XElement("Command", new XAttribute("Name", c.Name)))))).ToString();
        }

        /// <summary>Stores the file in the BIS folder's Logbook_Referenced_Docs.</summary>
        public void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier)
        {
            if (!BisServer.IsRunning)
                throw new InvalidOperationException("The BIS server is not running");
            string folder = RegistryHelper.GetInstallationPathFromRegistry() + "Logbook_Referenced_Docs";
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(fileName)), fileContent);
            OnSaveFileConfirmedHandler?.Invoke(transactionId);
        }

        public OnSaveFileConfirmed OnSaveFileConfirmedHandler { get; set; }
    }
}
