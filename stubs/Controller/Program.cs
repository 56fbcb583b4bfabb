// Stand-in for the MideRio sector controller: args [port] [connectionKey]; console lines "<sectorId|all> <rpcId> <JSON array>".
using System.Runtime.InteropServices;
using MideRio.Controller;

using var controller = new SectorController(args.Length > 0 ? int.Parse(args[0]) : 4725,
    args.Length > 1 ? args[1] : "Controller key goes here");
controller.Start();
var exit = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; exit.TrySetResult(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; exit.TrySetResult(); });
_ = Task.Run(() =>
{
    // On EOF (e.g. </dev/null) the controller keeps running until Ctrl+C.
    while (Console.ReadLine() is { } line) controller.HandleConsoleLine(line);
});
await exit.Task;
