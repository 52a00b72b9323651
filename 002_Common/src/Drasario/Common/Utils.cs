using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;

using Drasario.Serialization;

namespace Drasario.Common
{
	/// <summary>
	/// Utils library
	/// </summary>
	public static class Utils
	{
		/// <summary>
		/// Constructor
		/// </summary>
		static Utils()
		{
			// Registers the surrogate the first time any Utils member is touched, so engine types
			// serialize only after Utils has been used.
			SerializationWriter.TypeSurrogates.Add(new SerializationTypeSurrogate());
		}
		
		/// <summary>
		/// Assert conditions
		/// </summary>
		/// <param name="condition">Condition to assert</param>
		[Conditional("DEBUG")]
		public static void Assert<P1>(bool condition, P1 p1)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1);
			}
		}
		
		/// <summary>
		/// Assert conditions
		/// </summary>
		/// <param name="condition">Condition to assert</param>
		[Conditional("DEBUG")]
		public static void Assert<P1, P2>(bool condition, P1 p1, P2 p2)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2);
			}
		}
		
		/// <summary>
		/// Assert conditions
		/// </summary>
		/// <param name="condition">Condition to assert</param>
		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3>(bool condition, P1 p1, P2 p2, P3 p3)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3);
			}
		}
		
		/// <summary>
		/// Assert conditions
		/// </summary>
		/// <param name="condition">Condition to assert</param>
		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3, P4>(bool condition, P1 p1, P2 p2, P3 p3, P4 p4)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3, p4);
			}
		}
		
		/// <summary>
		/// Assert conditions
		/// </summary>
		/// <param name="condition">Condition to assert</param>
		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3, P4, P5>(bool condition, P1 p1, P2 p2, P3 p3, P4 p4, P5 p5)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3, p4, p5);
			}
		}
		
		/// <summary>
		/// Assert conditions
		/// </summary>
		/// <param name="condition">Condition to assert</param>
		[Conditional("DEBUG")]
		public static void Assert<P1, P2, P3, P4, P5, P6>(bool condition, P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, P6 p6)
		{
			if (!condition)
			{
				_LogAssertion(condition, p1, p2, p3, p4, p5, p6);
			}
		}
		
		/// <summary>
		/// Logs the message text as an error. Any null value throws on ToString.
		/// </summary>
		[Conditional("DEBUG")]
		private static void _LogAssertion(bool condition, params object[] values)
		{
			StringBuilder builder = new StringBuilder();
			for(int i = 0 ; i < values.Length ; i++)
			{
				builder.Append(values[i].ToString());
			}
			UnityEngine.Debug.LogError(builder.ToString());
		}

		/// <summary>
		/// Gets the call stack.
		/// </summary>
		/// <returns>The call stack.</returns>
		public static string GetCallStack()
		{
			StackTrace st = new StackTrace();
			StackFrame[] sf = st.GetFrames();
			string callStack = "";
			foreach (var item in sf)
			{
				// Frames are appended one per line. The first frame is GetCallStack itself.
				callStack += item.ToString() + "\n";
			}
			return callStack;
		}
	
		/// <summary>
		/// Check if action is valid. Useful when check for destroyed MonoBehaviours invocation
		/// </summary>
		/// <returns><c>true</c>, if action is not null and has valid target, <c>false</c> otherwise.</returns>
		/// <param name="action">Action to check.</param>
		public static bool IsActionValid(Action action)
		{
			// Target.Equals(null) is true for a destroyed UnityEngine.Object even though the
			// reference is not null, so callbacks bound to destroyed components count as invalid.
			// Static methods have no target and count as valid.
			return action != null &&
					 ( (action.Target != null && !action.Target.Equals(null)) ||
					   (action.Method.IsStatic) );
		}
		
		/// <summary>
		/// Check if action is valid. Useful when check for destroyed MonoBehaviours invocation
		/// </summary>
		/// <returns><c>true</c>, if action is not null and has valid target, <c>false</c> otherwise.</returns>
		/// <param name="action">Action to check.</param>
		public static bool IsActionValid<T1>(Action<T1> action)
		{
			return action != null &&
					 ( (action.Target != null && !action.Target.Equals(null)) ||
					   (action.Method.IsStatic) );
		}
		
		/// <summary>
		/// Check if action is valid. Useful when check for destroyed MonoBehaviours invocation
		/// </summary>
		/// <returns><c>true</c>, if action is not null and has valid target, <c>false</c> otherwise.</returns>
		/// <param name="action">Action to check.</param>
		public static bool IsActionValid<T1, T2>(Action<T1, T2> action)
		{
			return action != null &&
					 ( (action.Target != null && !action.Target.Equals(null)) ||
					   (action.Method.IsStatic) );
		}
		
		/// <summary>
		/// Check if action is valid. Useful when check for destroyed MonoBehaviours invocation
		/// </summary>
		/// <returns><c>true</c>, if action is not null and has valid target, <c>false</c> otherwise.</returns>
		/// <param name="action">Action to check.</param>
		public static bool IsActionValid<T1, T2, T3>(Action<T1, T2, T3> action)
		{
			return action != null &&
					 ( (action.Target != null && !action.Target.Equals(null)) ||
					   (action.Method.IsStatic) );
		}
		
		/// <summary>
		/// Check if action is valid. Useful when check for destroyed MonoBehaviours invocation
		/// </summary>
		/// <returns><c>true</c>, if action is not null and has valid target, <c>false</c> otherwise.</returns>
		/// <param name="action">Action to check.</param>
		public static bool IsActionValid<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action)
		{
			return action != null &&
					 ( (action.Target != null && !action.Target.Equals(null)) ||
					   (action.Method.IsStatic) );
		}
		
		/// <summary>
		/// Copies all directories and files recursive
		/// </summary>
		/// <param name="sourceDirectoryPath">Source directory</param>
		/// <param name="destDirectoryPath">Destination directory</param>
		/// <param name="copySubDirectories">Indicates if all files must be copied or only first folder files</param>
		public static void CopyDirectoryRec(string sourceDirectoryPath, string destDirectoryPath, bool copySubDirectories)
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo(sourceDirectoryPath);
			
			if (!dir.Exists)
			{
				throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirectoryPath);
			}
			
			// If the destination directory doesn't exist, create it. 
			if (!Directory.Exists(destDirectoryPath))
			{
				Directory.CreateDirectory(destDirectoryPath);
			}
			
			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach(FileInfo file in files)
			{
				string temppath = Path.Combine(destDirectoryPath, file.Name);
				// Existing files at the destination are overwritten.
				file.CopyTo(temppath, true);
			}
			
			// If copying subdirectories, copy them and their contents to new location.
			if (copySubDirectories)
			{
				DirectoryInfo[] subDirs = dir.GetDirectories();
				foreach(DirectoryInfo subDir in subDirs)
				{
					string temppath = Path.Combine(destDirectoryPath, subDir.Name);
					// Recursion passes the same flag down, so with true the whole tree is copied.
					CopyDirectoryRec(subDir.FullName, temppath, copySubDirectories);
				}
			}
		}
		
		/// <summary>
		/// Asymptotically goes from val to target. Like doing lerp(val, target, coefficient*step);
		/// Linear performance
		/// </summary>
		/// <param name="val">Initial value, and returned value</param>
		/// <param name="target">Target value</param>
		/// <param name="step">Time step</param>
		/// <param name="coefficient">Coefficient to be applied to time step</param>
		public static float Asympt(float val, float target, float step, float coefficient)
		{
			// A single explicit Euler step, not clamped. It overshoots the target once coefficient
			// times step goes above 1. For example, val 0, target 10, coefficient 5 and step 0.1
			// give 5.
			return val + (target - val)*coefficient*step;
		}

		public static float Lerp(float from, float to, float coefficient)
		{
			return from + (to - from)*coefficient;
		}

		public static double Lerp(double from, double to, double coefficient)
		{
			return from + (to - from)*coefficient;
		}

		public static Vector3 Lerp(Vector3 from, Vector3 to, float coefficient)
		{
			return new Vector3((to.x - from.x)*coefficient + from.x, (to.y - from.y)*coefficient + from.y, (to.z - from.z)*coefficient + from.z);
		}
		
		public static Vector3 Lerp(Vector3 from, Vector3 to, Vector3 coefficient)
		{
			return new Vector3((to.x - from.x)*coefficient.x + from.x, (to.y - from.y)*coefficient.y + from.y, (to.z - from.z)*coefficient.z + from.z);
		}

		public static float IntervalLerp(float x, float startX, float endX, float startY, float endY)
		{
			// Maps x from the range startX to endX onto 0..1 without clamping, so x outside the
			// range extrapolates. If startX equals endX this divides by zero and gives Infinity or
			// NaN.
			float alpha = (x - startX)/(endX - startX);
			return Lerp(startY, endY, alpha);
		}

		public static Vector3 IntervalLerp(float x, float startX, float endX, Vector3 startY, Vector3 endY)
		{
			float alpha = (x - startX)/(endX - startX);
			return Lerp(startY, endY, alpha);
		}

		public static double IntervalLerp(double x, double startX, double endX, double startY, double endY)
		{
			double alpha =  (x - startX)/(endX - startX);
			return Lerp(startY, endY, alpha);
		}

		public static float ClampedIntervalLerp(float x, float startX, float endX, float startY, float endY)
		{
			// Clamped version. For example, x 15 on the range 0 to 10 gives alpha 1, so the result
			// is endY.
			float alpha = Mathf.Clamp01((x - startX)/(endX - startX));
			return Lerp(startY, endY, alpha);
		}

		public static Vector3 ClampedIntervalLerp(float x, float startX, float endX, Vector3 startY, Vector3 endY)
		{
			float alpha = Mathf.Clamp01((x - startX)/(endX - startX));
			return Lerp(startY, endY, alpha);
		}
	
		public static void AddArrays(float[] x, float[] y, ref float[] result)
		{
			// Loop length comes from x. y and result must be at least that long, or the code
			// throws IndexOutOfRange.
			for(int a = 0 ; a < x.Length ; a++)
			{
				result[a] = x[a] + y[a];
			}
		}
	
		public static void ScaleArray(float alpha, float[] x, ref float[] result)
		{
			for(int a = 0 ; a < x.Length ; a++)
			{
				result[a] = alpha*x[a];
			}
		}

		public static DateTime TryParseDate(string date, string format, CultureInfo cultureInfo, DateTime defaultDate)
		{
			try
			{
				// Only FormatException is caught. A null date still throws ArgumentNullException.
				return DateTime.ParseExact(date, format, cultureInfo);
			}
			catch(FormatException)
			{
				return defaultDate;
			}
		}

		public static DateTime TryParseDateUTC(string date, string format, CultureInfo cultureInfo, DateTime defaultDate)
		{
			try
			{
				// Marks the parsed time as UTC without converting it.
				return DateTime.SpecifyKind(DateTime.ParseExact(date, format, cultureInfo), DateTimeKind.Utc);
			}
			catch(FormatException)
			{
				return defaultDate;
			}
		}

		public static DateTime TryParseDate(string date, string format, CultureInfo cultureInfo)
		{
			try
			{
				return DateTime.ParseExact(date, format, cultureInfo);
			}
			catch(FormatException)
			{
				// On failure this returns 1970-01-01 with Kind Unspecified.
				return new DateTime(1970, 1, 1);
			}
		}

		public static DateTime TryParseDateUTC(string date, string format, CultureInfo cultureInfo)
		{
			try
			{
				return DateTime.SpecifyKind(DateTime.ParseExact(date, format, cultureInfo), DateTimeKind.Utc);
			}
			catch(FormatException)
			{
				return new DateTime(1970, 1, 1);
			}
		}

		public static T ParseEnum<T>(this string value)
		{
			// Case-insensitive parsing. An unknown name throws ArgumentException.
			return (T)Enum.Parse(typeof(T), value, true); 
		}
		
		/// <summary>
		/// Compares two dictionaries
		/// </summary>
		public static bool Equals<TKey, TValue>(IDictionary<TKey, TValue> dictionaryA, IDictionary<TKey, TValue> dictionaryB)
		{
			// Safe check for matching lengths
			if( dictionaryA.Count != dictionaryB.Count )
			{
			    return false;
			}
			
			// Compare each value
			foreach( KeyValuePair<TKey, TValue> pair in dictionaryA )
			{
			    if( dictionaryB.ContainsKey(pair.Key) &&
					    object.Equals(dictionaryB[pair.Key], pair.Value) )
			    {
			        continue;
			    }
			    return false;
			}
			
			return true;
		}

		public static Type[] GetSubclasses<T>(Type assemblyType)
		{
			return GetSubclasses(typeof(T), assemblyType);
		}

		public static Type[] GetSubclasses(Type baseClass, Type assemblyType)
		{
			Type[] types = assemblyType.Assembly.GetTypes();
			List<Type> matchingTypes = new List<Type>();
			foreach(Type type in types)
			{
				// Matches any depth of inheritance, but only within the assembly of assemblyType.
				// The base class itself and abstract classes are excluded.
				if (type.IsSubclassOf(baseClass) && !type.IsAbstract)
				{
					matchingTypes.Add(type);
				}
			}
			return matchingTypes.ToArray();
		}
		
		/// <summary>
		/// Fills by doubling copies. The first 32 slots are written directly, then each BlockCopy
		/// duplicates the already-filled prefix in growing blocks. elemSize is the byte size of T
		/// (-1 takes it from T), because BlockCopy offsets are in bytes and only work for primitive
		/// T. arrayLength 0 returns at once, and -1 means the whole array.
		/// </summary>
		public static void MemSet<T>(T[] array, T value, int arrayLength = -1, int elemSize = -1) where T : struct
		{
			if (array == null)
			{
				throw new ArgumentNullException("array");
			}
			
			if (elemSize == -1)
			{
				elemSize = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
			}
			
			if (arrayLength == -1)
			{
				arrayLength = array.Length;
			}
			else if (arrayLength == 0)
			{
				return;
			}
			
			int block = 32, index = 0;
			int length = Math.Min(block, arrayLength);
			
			while (index < length)
			{
				array[index++] = value;
			}

			length = arrayLength;
			
			while (index < length)
			{
				// Source always starts at 0 and covers at most index elements, which are already
				// filled. For example, with 100 elements the copies are 32 at 32 and 36 at 64.
				Buffer.BlockCopy(array, 0, array, index * elemSize, Math.Min(block, length-index) * elemSize);
				index += block;
				block *= 2;
			}
		}

		/// <summary>
		/// Naive search for a byte sequence. On a mismatch it restarts one byte after the last
		/// start. The search pattern must have at least one element.
		/// </summary>
		public static int IndexOf(byte[] searchWithin, byte[] serachFor, int startIndex)
		{
			int matchCounter = 0;
			int index = Array.IndexOf(searchWithin, serachFor[0], startIndex);

			if(index != -1)
			{
				while(index + matchCounter < searchWithin.Length)
				{
					if(searchWithin[index + matchCounter] == serachFor[matchCounter])
					{
						matchCounter++;
						if(matchCounter == serachFor.Length)
						{
							return index;
						}

					}
					else
					{
						index = Array.IndexOf(searchWithin, serachFor[0], index + 1);
						if(index == -1)
						{
							return -1;
						}
						matchCounter = 0;
					}
				}
			}

			return -1;
		}
		
		public static byte[] ToByteArray(Stream stream)
		{
			// Reads in 32 KB chunks until Read returns 0, then returns every byte read.
			byte[] buffer = new byte[32768];
			using (MemoryStream ms = new MemoryStream())
			{
				while (true)
				{
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read <= 0)
						return ms.ToArray();
					ms.Write(buffer, 0, read);
				}
			}
		}

		/// <summary>
		/// Splits on each separator match. Leading, trailing and adjacent separators produce empty
		/// pieces, so n separators always give n+1 pieces.
		/// </summary>
		public static byte[][] Separate(this byte[] source, byte[] separator)
		{
			List<byte[]> bytes = new List<byte[]>();
			int startIndex = 0;
			
			for(int i = 0 ; i < source.Length ; i++)
			{
				if(Equals(source, separator, i))
				{
				
					byte[] buf = new byte[i - startIndex];
					Array.Copy(source, startIndex, buf, 0, buf.Length);
			
					bytes.Add(buf);
					
					startIndex = i + separator.Length;
					// Jumps past the matched separator. The loop's own increment adds the last 1.
					i += (separator.Length - 1);
				}
			}
			
			byte[] lastBuf = new byte[source.Length - startIndex];
			Array.Copy(source, startIndex, lastBuf, 0, lastBuf.Length);
			bytes.Add(lastBuf);
			
			return bytes.ToArray();
		}
		
		public static bool Equals(byte[] A, byte[] B, int index = 0)
		{
			for(int i = 0 ; i < B.Length ; i++)
			{
				// A pattern that runs past the end of A counts as a mismatch rather than throwing.
				if(index + i >= A.Length || A[index + i] != B[i])
				{
					return false;
				}
			}
			
			return true;
		}
	}
}
