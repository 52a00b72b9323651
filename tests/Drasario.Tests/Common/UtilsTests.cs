/*
 * Exercises the shared helpers of Drasario.Common: logger tagging and file output, stored-byte
 * accounting in PlayerPrefsHelper, file saving, async reading, copying and deleting, byte search
 * and splitting, collection, string and dictionary extensions, and colour conversion.
 * EngineLoop.Reset clears engine state before a test, and EngineLoop.Step advances frames so that
 * started coroutines make progress. Static logger switches are turned on only around the call that
 * needs them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Drasario.Common;
using UnityEngine;
using Xunit;
using BitArray = Drasario.Common.BitArray;
using Logger = Drasario.Common.Logger;

namespace Drasario.Tests.Common
{
	/// <summary>
	/// A closed subclass of the generic SerializableDictionary, so the test can call its
	/// serialization hooks.
	/// </summary>
	public class CommonTestDictionary : SerializableDictionary<string, int> { }

	public class UtilsTests
	{
		// C8
		[Fact]
		public void LoggerTagsMessagesAndCopiesThemToTheFileLog()
		{
			List<string> log = CommonScene.CaptureLog(() => Logger.LogWarning("NS", "hi"));
			Assert.Equal(new[] { "Warning: [NS] hi" }, log);

			string directory = Path.Combine(Application.persistentDataPath, "Logs");
			// File logging is on only for the one call and is switched off again in the finally
			// block, so later tests write no files.
			Logger._EnableFileLog = true;
			Logger._MainThread = Thread.CurrentThread;
			try { Logger.LogError("NS", "written " + Guid.NewGuid()); }
			finally { Logger._EnableFileLog = false; }
			// Earlier runs can leave other Log_*.txt files in the folder, so only the most
			// recently written one is read.
			string text = File.ReadAllText(Directory.GetFiles(directory, "Log_*.txt").OrderBy(File.GetLastWriteTimeUtc).Last());
			Assert.Contains("ERROR : \n[NS] written", text);
			Assert.True(Logger._ComputeLogFilesSize() >= text.Length);
		}

		// C9
		[Fact]
		public void PlayerPrefsHelperCountsStoredBytes()
		{
			EngineLoop.Reset();
			PlayerPrefsHelper.SetString("k", "abc");
			// The counter adds key length to value length: "k" + "abc" gives 1 + 3 = 4.
			Assert.Equal(4, PlayerPrefs.GetInt("ED_STORAGE"));
			PlayerPrefsHelper.SetString("k", "abcdef");
			PlayerPrefsHelper.SetBool("b", true);
			// A replaced value is not counted twice: "k" + "abcdef" gives 7, not 4 + 7. Then "b"
			// adds 1 plus the size of a bool.
			Assert.Equal(7 + 1 + sizeof(bool), PlayerPrefs.GetInt("ED_STORAGE"));
			bool flag = false;
			string text;
			Assert.True(PlayerPrefsHelper.TryGetBool("b", ref flag) && flag);
			PlayerPrefsHelper.SetString("blank", " ");
			// A value that is only whitespace reads back as absent.
			Assert.False(PlayerPrefsHelper.TryGetString("blank", out text));
			Assert.False(PlayerPrefsHelper.TryGetString("missing", out text));
		}

		// C10
		[Fact]
		public void FilesAreSavedReadAsyncAndDeleted()
		{
			CommonScene.Start();
			string directory = Path.Combine(Path.GetTempPath(), "drasario-common-" + Guid.NewGuid());
			string path = Path.Combine(directory, "a", "b.bin");
			FileUtils.SaveBytesToDisk(path, new byte[] { 1, 2, 3 });
			byte[] read = null;
			CoroutineManager.Start(FileUtils.ReadBytesFromDiskAsync("file://" + path, (bytes, ok) => read = bytes));
			// Polls for up to 100 frames, sleeping 5 ms per frame, until the read callback has set
			// the bytes.
			for (int frame = 0; frame < 100 && read == null; frame++)
			{
				Thread.Sleep(5);
				EngineLoop.Step();
			}
			Assert.Equal(new byte[] { 1, 2, 3 }, read);

			Utils.CopyDirectoryRec(directory, directory + "-copy", true);
			Assert.True(FileUtils.IsFilePresent(Path.Combine(directory + "-copy", "a", "b.bin")));
			FileUtils.DeleteFromDisk(directory);
			FileUtils.DeleteFromDisk(directory + "-copy");
			Assert.False(FileUtils.IsDirectoryPresent(directory));
			// Deleting a directory that is already gone reports false.
			Assert.False(FileUtils.TryDeleteFromDisk(directory));
		}

		[Fact]
		public void BytesAreSearchedSplitAndFilled()
		{
			// Adjacent separators give an empty piece between them.
			Assert.Equal(new[] { "1", "2", "", "3" }, new byte[] { 1, 0, 2, 0, 0, 3 }.Separate(new byte[] { 0 }).Select(piece => string.Join(",", piece)));
			// The match at index 0 fails on its third byte, and the search finds the pattern
			// starting at index 1.
			Assert.Equal(1, Utils.IndexOf(new byte[] { 1, 1, 1, 2 }, new byte[] { 1, 1, 2 }, 0));
			Assert.Equal(-1, Utils.IndexOf(new byte[] { 1, 1, 3 }, new byte[] { 1, 2 }, 0));

			var numbers = new int[40];
			Utils.MemSet(numbers, 7);
			Assert.All(numbers, number => Assert.Equal(7, number));

			// The message parts are joined, so "speed " and 3 log as "speed 3".
			List<string> log = CommonScene.CaptureLog(() => Utils.Assert(false, "speed ", 3));
			Assert.Contains(log, line => line.Contains("speed 3"));
			Assert.Empty(CommonScene.CaptureLog(() => Utils.Assert(true, "never")));
		}

		// C11
		[Fact]
		public void CollectionsTextAndColours()
		{
			var list = new List<int> { 0, 1, 2 };
			// A missed match and the removal of the value 0 both return 0, so the list contents
			// are checked after each call.
			Assert.Equal(0, list.RemoveFirst(x => x > 5));
			Assert.Equal(new[] { 0, 1, 2 }, list);
			Assert.Equal(0, list.RemoveFirst(x => x == 0));
			Assert.Equal(new[] { 1, 2 }, list);
			var moved = new List<int> { 1, 2, 3, 4, 5 };
			// The item at index 1 (the value 2) moves to index 3, and the items between shift
			// left.
			moved.Move(1, 3);
			Assert.Equal(new[] { 1, 3, 4, 2, 5 }, moved);
			var names = new List<string> { null, "a" };
			names.Replace("a", "b");
			Assert.True(names.DtdEquals(new List<string> { null, "b" }));

			// Splits only at the first separator.
			Assert.Equal(new[] { "k", "v=w" }, "k=v=w".SplitInTwo("="));
			Assert.Equal("a_b", "a b".RemoveSpecialCharacters("_"));
			Assert.Equal("\\\"\\u00e9", "\"é".Escape());

			// For a duplicate key, the right-hand dictionary's value wins.
			var merged = new Dictionary<string, int> { { "a", 1 } }.MergeLeft(new Dictionary<string, int> { { "a", 2 }, { "b", 3 } });
			Assert.Equal(2, merged["a"]);
			Assert.True(Utils.Equals(new Dictionary<string, string> { { "a", null } }, new Dictionary<string, string> { { "a", null } }));
			var unset = new Drasario.Graphics.GraphicsQualityMapping.QualitySettingsCollection { { Drasario.Graphics.GraphicsQualityMode.Low, null } };
			Assert.True(unset.Remove(new KeyValuePair<Drasario.Graphics.GraphicsQualityMode, Drasario.Graphics.GraphicsSettings>(Drasario.Graphics.GraphicsQualityMode.Low, null)));
			var serializable = new CommonTestDictionary { { "a", 1 }, { "b", 2 } };
			// Entries stored by OnBeforeSerialize outlive Clear and are restored by
			// OnAfterDeserialize.
			serializable.OnBeforeSerialize();
			serializable.Clear();
			serializable.OnAfterDeserialize();
			Assert.Equal(2, serializable["b"]);

			var bits = new BitArray();
			bits.SetBit(1 << 3 | 1, true);
			bits.SetBit(1, false);
			Assert.True(bits.GetBit(1 << 3) && !bits.GetBit(1));

			Color color = ColorHelper.ColorFromUInt32(0xFF000080);
			Assert.Equal(0xFF000080u, ColorHelper.ColorToUInt32(color));
			// Each channel becomes two hex digits: 1 gives FF and 0.5 gives 80.
			Assert.Equal("FF8000", ColorHelper.ColorToHexCode(new Color(1, 0.5f, 0)));
			Assert.Equal(0.5f, new Color(0.25f, 0, 0).LinearToGamma().r, 5);
		}
	}
}
