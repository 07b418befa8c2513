// Stand-in for the BIS server: one model shared by all clients of this process, loaded from BisServer.json beside the program.
// The BIS server runs while that file exists; removing it stops the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BisClientProxyInterfaces.LogonData;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Newtonsoft.Json;

namespace BisClientProxyImpl
{
    internal class Operator
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public int PermissionId { get; set; }
        public string PermissionName { get; set; }
        public string[] Divisions { get; set; }
    }

    internal class ModelDivision : Division
    {
        public string[] Permissions { get; set; }
    }

    internal class DetectorCommand
    {
        public string Name { get; set; }
        public string State { get; set; }
    }

    internal class DetectorType
    {
        public string Name { get; set; }
        public DetectorCommand[] Commands { get; set; }
    }

    internal class AlarmRecord
    {
        public uint Identifier { get; set; }
        public string Detector { get; set; }
        public string Condition { get; set; }
        public EAlarmMessageState State { get; set; }
        public DateTime TimeChanged { get; set; }
        public string User { get; set; }
        public string AuthorizationGroup { get; set; }
    }

    internal class BisModel
    {
        public List<Operator> Operators { get; set; }
        public List<ModelDivision> Divisions { get; set; }
        public List<LocationDetails> Locations { get; set; }
        public List<LineCondition> States { get; set; }
        public List<DetectorType> DetectorTypes { get; set; }
        public List<Detector> Detectors { get; set; }
        public List<AlarmRecord> AlarmMessages { get; set; }
        public List<string> IisAccessList { get; } = new List<string>();
    }

    internal static class BisServer
    {
        private static BisModel _Model;

        public static readonly object Lock = new object();

        public static string DataFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BisServer.json"); }
        }

        public static bool IsRunning
        {
            get { return File.Exists(DataFile); }
        }

        /// <summary>The clients logged on at this server.</summary>
        public static List<BisClientProxy> Clients { get; } = new List<BisClientProxy>();

        /// <summary>The model, loaded at first use; an operation on a stopped server fails.</summary>
        public static BisModel Model
        {
            get
            {
                lock (Lock)
                {
                    if (!IsRunning)
                        throw new InvalidOperationException("The BIS server is not running");
                    if (_Model == null)
                        _Model = JsonConvert.DeserializeObject<BisModel>(File.ReadAllText(DataFile));
                    return _Model;
                }
            }
        }

        public static BisClientProxy[] ClientsNow()
        {
            lock (Lock)
            {
                return Clients.ToArray();
            }
        }

        public static LocationDetails LocationOf(Detector detector)
        {
            return Model.Locations.FirstOrDefault(l => l.Identifier == detector.Location);
        }

        /// <summary>The commands that the detector's type accepts.</summary>
        public static IEnumerable<DetectorCommand> CommandsOf(Detector detector)
        {
            return Model.DetectorTypes.Where(t => t.Name == detector.DetectorType).SelectMany(t => t.Commands);
        }

        public static bool Permits(string divisionId, string permissionName)
        {
            ModelDivision division = Model.Divisions.FirstOrDefault(d => d.Identifier == divisionId);
            return division != null && division.Permissions.Contains(permissionName);
        }
    }
}
