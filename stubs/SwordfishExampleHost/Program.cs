// Stand-in for the cluster service program (not in this repo): loads the Swordfish plug-in with an example cluster, raises each cluster event once, then serves until Ctrl+C or SIGTERM.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MiveRel.ClusterService.Plugins.Swordfish;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;

namespace SwordfishExampleHost
{
    public static class Program
    {
        public static void Main()
        {
            var cluster = ExampleClusterService.CreateSample();
            SwordfishPlugin.Instance.Initialize(cluster);

            cluster.Add(new DtoVirtualVolume { Uid = "vol-4", Name = "Volume 4 (added)" }, 400, 400);
            cluster.Update("vol-1", "Volume 1 (updated)", 150, 20);
            cluster.Remove("vol-3");
            cluster.ResetDatabase();
            Console.WriteLine("Raised: vol-4 added, vol-1 updated, vol-3 removed, database reset.");

            SwordfishPlugin.Instance.ExecuteCommand(SwordfishPlugin.CommandNameGetSwordfishInfo, new List<DtoParameter>(), out var info);
            Console.WriteLine($"Swordfish API at {info[0].Value} (locally http://localhost:9000/redfish/v1); Ctrl+C or SIGTERM stops.");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.Set(); });
            stop.Wait();
            SwordfishPlugin.Instance.Dispose();
        }
    }
}
