/*
 * Round trips data through DtdSerializerCache and checks what comes back. The data is a graph with
 * a self reference, a shared object, boxed values, an enum, a struct, a list, a dictionary and
 * attribute-marked fields. Other tests cover content whose names were edited after writing, and C#
 * source generated from a namespace's description written to a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Drasario.Serialization;
using Xunit;

namespace Drasario.Tests.Serialization.Dtd
{
	public enum Colour { Red, Green, Blue }
	public struct Span { public int Min, Max; }
	public class Part { public string Label; }
	public class BaseNode { public double Weight; }
	public class Node : BaseNode
	{
		public string Name; public object Count, Label; public float Speed; public Colour Colour; public Span Span; public DateTime When;
		public List<int> Values; public Dictionary<string, Part> Parts; public Part Shared; public Node Self;
		/// <summary>
		/// The private field marked DtdSerializeField reads back (Hidden returns 8), while the
		/// DontRead field comes back as 0 though it was written as 9.
		/// </summary>
		[DtdSerializeField] private int _hidden; [DontRead] public int Skipped;
		public int Hidden { get { return _hidden; } set { _hidden = value; } }
	}
	public class Outdated { public int Before; public int Removed; public Part Device; public Colour Tint; public int After; }
	public class Gadget : Part { }

	public class DtdTests
	{
		// S2
		[Fact]
		public void GraphRoundTrips()
		{
			var part = new Part { Label = "p" };
			var node = new Node { Name = "n", Speed = 1.5f, Weight = 2.25, Colour = Colour.Blue, Span = new Span { Min = 1, Max = 3 },
				When = new DateTime(2020, 1, 2, 3, 4, 5), Values = new List<int> { 4, 5 }, Parts = new Dictionary<string, Part> { { "a", part } },
				Shared = part, Hidden = 8, Skipped = 9, Count = 42, Label = "boxed" };
			// The asserts expect this cycle, and the part shared by Shared and Parts, to read back
			// as single instances.
			node.Self = node;

			var read = DtdSerializerCache.Deserialize<Node>(DtdSerializerCache.Serialize(node));

			Assert.Equal(("n", 1.5f, 2.25, Colour.Blue, 3, node.When, 8, 0), (read.Name, read.Speed, read.Weight, read.Colour, read.Span.Max, read.When, read.Hidden, read.Skipped));
			Assert.Equal((42, "boxed"), ((int)read.Count, (string)read.Label));
			Assert.Equal(new[] { 4, 5 }, read.Values);
			Assert.Same(read, read.Self);
			Assert.Same(read.Shared, read.Parts["a"]);
			Assert.Equal("p", read.Shared.Label);
			// A null root writes content that reads back as null.
			Assert.Null(DtdSerializerCache.Deserialize<Node>(DtdSerializerCache.Serialize<Node>(null)));
		}

		// A renamed field, a type gone and an enum value gone, in older content: skipped or defaulted, the rest still read.
		[Fact]
		public void OutdatedContentIsSkipped()
		{
			byte[] content = DtdSerializerCache.Serialize(new Outdated { Before = 1, Removed = 2, Device = new Gadget { Label = "g" }, Tint = Colour.Blue, After = 3 });
			// Each replacement has the same length (7, 6 and 4 characters), so offsets and lengths
			// in the content stay intact while the field, derived type and enum names no longer
			// match.
			content = Rename(Rename(Rename(content, "Removed", "Renamed"), "Gadget", "Gidget"), "Blue", "Bleu");

			var read = DtdSerializerCache.Deserialize<Outdated>(content);

			// Unmatched parts fall back to defaults: Removed is 0, Device is null and Tint is the
			// first enum value, Red. Before and After still read.
			Assert.Equal((1, 0, null, Colour.Red, 3), (read.Before, read.Removed, read.Device, read.Tint, read.After));
		}

		static byte[] Rename(byte[] content, string from, string to)
		{
			// Latin1 maps each byte to one character and back, so the bytes outside the replaced
			// text survive unchanged.
			return Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(content).Replace(from, to));
		}

		// S3
		[Fact]
		public void GeneratesClassesPropertiesAndEnumsOfANameSpace()
		{
			string dtd = Path.GetTempFileName(), cs = Path.GetTempFileName();
			using (var writer = new Drasario.Serialization.BinaryWriter(File.Create(dtd)))
				new DtdSerializer().SerializeNameSpace(writer, "Drasario.Serialization");

			new DtdCSharpCodeGenerator().Generate(dtd, cs);

			string code = File.ReadAllText(cs);
			Assert.Contains("namespace Serialization", code);
			Assert.Contains("public class DtdCSharpBinder : DtdBaseCSharpBinder", code);
			Assert.Contains("[GeneratedProperty] public String Property_DefaultAssembly { get { return DefaultAssembly; }", code);
			Assert.Contains("public enum DtdTypeFlags", code);
			Assert.Contains("Serializable = 256,", code);
			// the attributes it puts on the classes are found in their namespace
			Assert.Contains("using Drasario.Serialization;", code);
		}
	}
}
