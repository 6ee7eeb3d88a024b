/*
 * Runs a build in one of three modes picked from the command line. "-server" hosts
 * RemotableBuilder over .NET Remoting and waits; "-client" registers RemotableBuilder as a remote
 * type and then takes the local build path; any other arguments build in-process. Build checks the
 * info file, splits the target at its last dot into name and type, reads an optional trace level,
 * and prints SUCCESS or FAILED. In client mode, registration must happen before Build creates its
 * RemotableBuilder, so that the created object talks to the server.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using EldeRen.Builder;

// BuildService Main class.
//
//	Args : [-server | -client] <infoFile> <target> [<traceLevel>]
//
public class BuildMain
{
	public static void Main(string[] args)
	{
		// Server is checked first, so arguments containing both flags start the server.
		if (checkArgument(args, "-server"))
		{
			BuildServer(args);
			return;
		}

		if (checkArgument(args, "-client"))
		{
			// Only args[0] is dropped, so "-client" must come first; "-client a.info t.xml 2"
			// becomes "a.info t.xml 2".
			string[] clientArgs = new string[args.Length - 1];
			Array.Copy(args, 1, clientArgs, 0, args.Length - 1);
			BuildClient(clientArgs);
			return;
		}

		Build(args);
	}

	private static void BuildServer(string[] args)
	{
		if (File.Exists("BuildServer.config"))
		{
			RemotingConfiguration.Configure("BuildServer.config", false);
		}
		else
		{
			// Without a config file, it listens over HTTP on loopback port 8989, and Singleton
			// mode makes every request share one builder instance.
			ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Http.HttpChannel(new System.Collections.Hashtable { { "port", 8989 }, { "bindTo", "127.0.0.1" } }, null, null), false);
			RemotingConfiguration.RegisterWellKnownServiceType(
						new System.Runtime.Remoting.WellKnownServiceTypeEntry(typeof(RemotableBuilder), "RemotableBuilder.rem", WellKnownObjectMode.Singleton));
		}
		Console.WriteLine("BuildServer - Listening for build requests. Press Enter to exit...");
		// Blocking here keeps the process and its channel alive until Enter is pressed.
		Console.ReadLine();
	}

	private static void BuildClient(string[] args)
	{
		if (File.Exists("BuildClient.config"))
		{
			RemotingConfiguration.Configure("BuildClient.config", false);
		}
		else
		{
			ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Http.HttpChannel(), false);
			// This maps later "new RemotableBuilder()" calls to the server URL.
			RemotingConfiguration.RegisterWellKnownClientType(
					new System.Runtime.Remoting.WellKnownClientTypeEntry(typeof(RemotableBuilder), "http://127.0.0.1:8989/RemotableBuilder.rem"));
		}

		Build(args);
	}

	private static void Build(string[] args)
	{
		if (args.Length < 2)
		{
			clientError("Wrong number of parameters");
			return;
		}

		string infoFile = args[0];
		if (!File.Exists(infoFile))
		{
			clientError("Configuration file " + infoFile + " does not exist.");
			return;
		}

		string target, targetType;
		string targetArg = args[1];
		// "app.dll" gives target "app" and type "dll", while "app." gives an empty type; no dot,
		// or a dot only at position 0, shows usage.
		int extPos = targetArg.LastIndexOf(".");
		if (extPos > 0)
		{
			target = targetArg.Substring(0, extPos);
			targetType = (targetArg.Length > extPos+1)? targetArg.Substring(extPos+1) : string.Empty;
		}
		else
		{
			clientError("");
			return;
		}

		short traceLevel = 0;
		// With four or more arguments, the trace level is not read and stays 0.
		if (args.Length == 3)
		{
			traceLevel = getTraceLevel(args[2]);
			if (traceLevel == -1)
			{
				clientError("");
				return;
			}
		}

		RemotableBuilder rb =  new RemotableBuilder();
		// XML targets pass the whole argument, such as "t.xml"; other types pass the split parts.
		if (targetType.ToLower() == "xml")
		{
			if (rb.BuildFromXml(infoFile, targetArg, traceLevel))
			{
				Console.WriteLine ("SUCCESS");
				return;
			}
		}
		else
		{
			if (rb.Build(infoFile, target, targetType, traceLevel))
			{
				Console.WriteLine ("SUCCESS");
				return;
			}
		}
		Console.WriteLine ("FAILED");
	}

	private static short getTraceLevel(string tLvl)
	{
		// Substring position: "2" gives 2, "9" gives -1 and "12" gives 1; an empty or blank string
		// gives 0.
		return (short) "0123".IndexOf(tLvl.Trim().ToLower());
	}

	private static void clientError(string msg)
	{
		if (msg.Length > 0)
			Console.WriteLine("---" + msg + "---");
		Console.WriteLine("Server Usage: \n   BuildService -server");
		Console.WriteLine("   Starts BuildServer");
		Console.WriteLine("Client Usage: \n   BuildService -client <infoFileName> <target> [<traceLevel>]");
		Console.WriteLine("   Calls BuildServer to build <target> using build configuration from <infoFileName>");
		Console.WriteLine("Local Usage: \n   BuildService <infoFileName> <target> [<traceLevel>]");
		Console.WriteLine("   Builds <target> using build configuration from <infoFileName>");
	}

	/// <summary>
	/// Returns the element after the first exact match, or "" if there is no match or the match is
	/// the last element.
	/// </summary>
	private static string getArgumentValue(string[] args, string name)
	{
		for(int i=0; i < args.Length; i++)
		{
			if (i == args.Length-1)
				break;

			if (args[i] == name)
				return args[i+1];
		}
		return "";
	}

	/// <summary>
	/// The match is exact and case-sensitive, at any position.
	/// </summary>
	private static bool checkArgument(string[] args, string name)
	{
		for(int i=0; i < args.Length; i++)
		{
			if (args[i] == name)
				return true;
		}
		return false;
	}
}
