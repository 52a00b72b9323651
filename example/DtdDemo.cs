// The serialization library's type-described format (S2, S3): a small graph of its own classes (a shared
// reference, a list, an enum, object fields holding a value and a string) is written with DtdSerializer, read back
// and printed; then DtdCSharpCodeGenerator writes the C# of the classes that the written content describes.
//   example dtd [file]
// The C# goes to the file given, else it is printed.
using System;
using System.Collections.Generic;
using System.IO;
using Drasario.Serialization;

namespace Drasario.Example.Garage
{
	public enum Surface { Asphalt, Gravel }
	public class Corner { public string Name; public Surface Surface; public object Note; }
	public class Track { public string Name; public List<Corner> Corners; public Corner Hardest; public object Record; }
}

namespace Drasario.Example
{
	using Garage;

	public static class DtdDemo
	{
		public static int Run(string[] args)
		{
			Corner hairpin = new Corner { Name = "Hairpin", Surface = Surface.Gravel, Note = "late apex" };
			Track track = new Track { Name = "Oval", Corners = new List<Corner> { new Corner { Name = "Turn 1", Note = 42 }, hairpin },
				Hardest = hairpin, Record = 81.5f };
			byte[] content = new DtdSerializer().Serialize(track);
			Track read = new DtdSerializer().Deserialize<Track>(content);
			Console.WriteLine(content.Length + " bytes, read back: track " + read.Name + ", record " + read.Record + " (" + read.Record.GetType().Name + ")");
			foreach (Corner corner in read.Corners)
				Console.WriteLine("  corner " + corner.Name + ", " + corner.Surface + ", note " + corner.Note + " (" + corner.Note.GetType().Name + ")");
			Console.WriteLine("  hardest corner " + read.Hardest.Name + ", the same instance as in the list: " + ReferenceEquals(read.Hardest, read.Corners[1]));

			string file = args.Length > 0 ? args[0] : null;
			using (Drasario.Serialization.BinaryReader reader = new Drasario.Serialization.BinaryReader(new MemoryStream(content)))
			using (StreamWriter writer = file != null ? File.CreateText(file) : new StreamWriter(Console.OpenStandardOutput()))
				new DtdCSharpCodeGenerator().Generate(reader, writer);
			if (file != null) Console.WriteLine("C# of the classes written to " + file);
			return 0;
		}
	}
}
