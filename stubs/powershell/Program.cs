// Stand-in for Windows PowerShell: hands the command line to the PowerShell 7 console host.
return Microsoft.PowerShell.UnmanagedPSEntry.Start(args, args.Length);
