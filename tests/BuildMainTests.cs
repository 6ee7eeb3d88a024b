/*
 * Exercises BuildMain end to end on a two-target project written into a fresh temporary directory,
 * where Hello.exe references Greeter.dll. Tests either call BuildMain.Main in-process with console
 * output captured, or run the built assembly and its products under mono as child processes.
 * Results are checked through the SUCCESS, FAILED and Usage messages and through which output
 * files exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

// Tests of BuildService's jobs, run through BuildMain.Main or the built BuildService.exe.
public class BuildMainTests
{
	/// <summary>
	/// The random name gives each test instance its own directory, so files built by one test
	/// cannot satisfy another test's File.Exists checks.
	/// </summary>
	private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

	public BuildMainTests()
	{
		Directory.CreateDirectory(dir);
		File.WriteAllText(path("Greeter.cs"), "public class Greeter { public static string Greet() { return \"Hi from Greeter\"; } }");
		File.WriteAllText(path("Hello.cs"), "class Hello { static void Main() { System.Console.Write(Greeter.Greet()); } }");
		File.WriteAllText(path("info.xml"), "<BuildInfo><Target Name='Greeter'><Source>Greeter.cs</Source></Target>"
			+ "<Target Name='Hello'><Source>Hello.cs</Source><Reference>Greeter.dll</Reference></Target></BuildInfo>");
		File.WriteAllText(path("all.xml"), "<Targets><Target>Greeter.dll</Target><Target>Hello.exe</Target></Targets>");
		// wrong.xml lists Hello before the Greeter.dll it references, so its first build fails.
		// Because the build stops there, Greeter.dll is never produced.
		File.WriteAllText(path("wrong.xml"), "<Targets><Target>Hello.exe</Target><Target>Greeter.dll</Target></Targets>");
	}

	private string path(string name)
	{
		return Path.Combine(dir, name);
	}

	private static string main(params string[] args)
	{
		StringWriter output = new StringWriter();
		// Redirects Console for the whole process so the text Main writes can be searched.
		Console.SetOut(output);
		BuildMain.Main(args);
		return output.ToString();
	}

	private static Process mono(string args)
	{
		// Shell execution must be off for stream redirection. Standard input lets a test stop the
		// server, and standard output lets it read results.
		return Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
	}

	[Fact]
	public void BuildsTargetLocally()
	{
		Assert.Contains("SUCCESS", main(path("info.xml"), "Greeter.dll"));
		Assert.True(File.Exists(path("Greeter.dll")));
	}

	[Fact]
	public void BuildsTargetsFileInOrder()
	{
		Assert.Contains("SUCCESS", main(path("info.xml"), path("all.xml"), "1"));
		Assert.Equal("Hi from Greeter", mono("\"" + path("Hello.exe") + "\"").StandardOutput.ReadToEnd());
	}

	[Fact]
	public void BuildsThroughServer()
	{
		string exe = "\"" + typeof(BuildMain).Assembly.Location + "\" ";
		Process server = mono(exe + "-server");
		// Blocks until the server writes its first line, so the client does not start too early.
		server.StandardOutput.ReadLine();
		string output = mono(exe + "-client \"" + path("info.xml") + "\" Greeter.dll").StandardOutput.ReadToEnd();
		// Every non-loopback address must refuse port 8989, which checks that the server accepts
		// connections only on loopback.
		foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
			foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
				if (!IPAddress.IsLoopback(a.Address))
					Assert.Throws<SocketException>(() => new TcpClient(a.Address.AddressFamily).Connect(a.Address, 8989));
		// A line on standard input makes the server exit.
		server.StandardInput.WriteLine();
		server.WaitForExit();
		Assert.Contains("SUCCESS", output);
		Assert.True(File.Exists(path("Greeter.dll")));
	}

	[Fact]
	public void ReportsErrors()
	{
		Assert.Contains("Usage", main());
		Assert.Contains("does not exist", main(path("none.xml"), "Hello.exe"));
		Assert.Contains("Usage", main(path("info.xml"), "Hello"));
		// A trace level above 3 is rejected with the usage text, the same as a target name without
		// an extension.
		Assert.Contains("Usage", main(path("info.xml"), "Hello.exe", "4"));
		Assert.Contains("FAILED", main(path("info.xml"), "Nope.exe"));
		Assert.Contains("FAILED", main(path("info.xml"), path("wrong.xml")));
		Assert.False(File.Exists(path("Greeter.dll")));
	}
}
