/*
 * Compiles one named target from a BuildInfo XML file into an exe or dll beside that file, or
 * several targets listed in a second XML file, in their listed order. Build collects the target's
 * Reference and Source entries, passes them to the C# code provider and prints messages filtered
 * by traceLevel. BuildFromXml splits each listed name and calls Build for it, stopping at the
 * first failure. Both methods catch exceptions, print the message and return false.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Xml;
using Microsoft.CSharp;

namespace EldeRen.Builder
{
	// Builds the targets of a build configuration file with the C# compiler, locally or for BuildServer's clients.
	public class RemotableBuilder : MarshalByRefObject
	{
		public bool Build(string infoFile, string target, string targetType, short traceLevel)
		{
			try
			{
				string dir = Path.GetDirectoryName(Path.GetFullPath(infoFile));
				string type = targetType.ToLower();
				XmlDocument doc = new XmlDocument();
				doc.Load(infoFile);
				// The target is matched on its Name attribute, and node is null when no target has
				// that name.
				XmlNode node = doc.SelectSingleNode("/BuildInfo/Target[@Name='" + target + "']");
				if (node == null || (type != "exe" && type != "dll"))
				{
					Console.WriteLine("Unknown target " + target + "." + targetType);
					return false;
				}
				CompilerParameters cp = new CompilerParameters();
				cp.GenerateExecutable = type == "exe";
				// Output lands beside the info file, so target Hello with type EXE becomes
				// Hello.exe in that directory.
				cp.OutputAssembly = Path.Combine(dir, target + "." + type);
				foreach (XmlNode r in node.SelectNodes("Reference"))
				{
					string path = Path.Combine(dir, r.InnerText);
					// A reference that exists relative to the info file is passed by its full
					// path. Otherwise the bare text, such as System.dll, is left for the compiler
					// to resolve.
					cp.ReferencedAssemblies.Add(File.Exists(path) ? path : r.InnerText);
					if (traceLevel >= 2)
						Console.WriteLine("Reference: " + r.InnerText);
				}
				XmlNodeList sources = node.SelectNodes("Source");
				string[] files = new string[sources.Count];
				for (int i = 0; i < files.Length; i++)
				{
					files[i] = Path.Combine(dir, sources[i].InnerText);
					if (traceLevel >= 2)
						Console.WriteLine("Source: " + sources[i].InnerText);
				}
				CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(cp, files);
				// Level 3 prints the compiler's raw output instead of the error list. Below that,
				// errors always print, and warnings print only from level 1.
				if (traceLevel >= 3)
				{
					foreach (string line in results.Output)
						Console.WriteLine(line);
				}
				else
				{
					foreach (CompilerError error in results.Errors)
						if (!error.IsWarning || traceLevel >= 1)
							Console.WriteLine(error);
				}
				if (results.Errors.HasErrors)
					return false;
				if (traceLevel >= 1)
					Console.WriteLine("Built " + cp.OutputAssembly);
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}

		public bool BuildFromXml(string infoFile, string targetArg, short traceLevel)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(targetArg);
				foreach (XmlNode t in doc.SelectNodes("/Targets/Target"))
				{
					// For Hello.exe extPos is 5, giving Hello and exe. A name without a dot makes
					// Substring throw, which the catch reports as a failure.
					int extPos = t.InnerText.LastIndexOf(".");
					if (!Build(infoFile, t.InnerText.Substring(0, extPos), t.InnerText.Substring(extPos + 1), traceLevel))
						return false;
				}
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}
	}
}
