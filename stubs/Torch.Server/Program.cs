// Stand-in for Torch.Server: the start. Args: instance folder (the plugin's StoragePath), world folder.
var torch = new Torch.TorchBase(args.Length > 0 ? args[0] : "Instance", args.Length > 1 ? args[1] : "World");
torch.LoadPlugin(typeof(MideRio.Torch.Plugin));
torch.Start();
torch.RunConsole();
torch.Stop();
