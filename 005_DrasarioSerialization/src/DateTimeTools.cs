/*
 * Wraps BinaryReader so that each typed read can fall back to a caller-supplied default instead of
 * throwing, and logs the failure through Unity's Debug.LogError when Verbose is set. Each overload
 * calls the matching parameterless base read, and any exception it raises, such as running past
 * the end of the stream, becomes the default. The Serialization class separately hands out a
 * BinaryFormatter whose Binder is a VersionDeserializationBinder, so type resolution during
 * deserialization goes through that binder.
 */
using System;
using System.IO;
using UnityEngine;

namespace Drasario.Serialization
{
	public class SafeBinaryReader : BinaryReader
	{
		/// <summary>
		/// Off by default, so failed reads return their defaults silently until a caller sets
		/// Verbose to true.
		/// </summary>
		private bool _verbose;
		public bool Verbose
		{
			set { _verbose = value; }
			get { return _verbose; }
		}

		public SafeBinaryReader(Stream input)
			: base(input)
		{
		}

		public SafeBinaryReader(Stream input, System.Text.Encoding encoding)
			: base(input, encoding)
		{
		}

		/// <summary>
		/// These methods overload by argument count rather than overriding, so ReadBoolean() inside
		/// resolves to the base reader's parameterless method and does not recurse; the same
		/// pattern holds for every typed read below.
		/// </summary>
		public virtual bool ReadBoolean(bool defaultValue)
		{
			try
			{
				return ReadBoolean();
			}
			catch (Exception ex)
			{
				// The catch takes every exception type, so a disposed stream or malformed data
				// yields the default just as end of stream does.
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual byte ReadByte(byte defaultValue)
		{
			try
			{
				return ReadByte();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual char ReadChar(char defaultValue)
		{
			try
			{
				return ReadChar();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual decimal ReadDecimal(decimal defaultValue)
		{
			try
			{
				return ReadDecimal();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual double ReadDouble(double defaultValue)
		{
			try
			{
				return ReadDouble();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual short ReadInt16(short defaultValue)
		{
			try
			{
				return ReadInt16();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual int ReadInt32(int defaultValue)
		{
			try
			{
				return ReadInt32();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual long ReadInt64(long defaultValue)
		{
			try
			{
				return ReadInt64();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual sbyte ReadSByte(sbyte defaultValue)
		{
			try
			{
				return ReadSByte();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual float ReadSingle(float defaultValue)
		{
			try
			{
				return ReadSingle();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		/// <summary>
		/// Returns defaultValue, which may be null, when the length-prefixed string cannot be read.
		/// </summary>
		public virtual string ReadString(string defaultValue)
		{
			try
			{
				return ReadString();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual ushort ReadUInt16(ushort defaultValue)
		{
			try
			{
				return ReadUInt16();
			}
			catch (Exception ex)
			{
				if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual uint ReadUInt32(uint defaultValue)
		{
			try
			{
				return ReadUInt32();
			}
			catch (Exception ex)
			{
                if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}

		public virtual ulong ReadUInt64(ulong defaultValue)
		{
			try
			{
				return ReadUInt64();
			}
			catch (Exception ex)
			{
                if (Verbose) Debug.LogError(ex.Message);
				return defaultValue;
			}
		}
	}

	public class Serialization
	{
		public static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter CreateBinaryFormatter()
		{
			// The binder is set in the object initializer, so every formatter from this factory
			// resolves types through it.
			return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter {Binder = new VersionDeserializationBinder()};
		}

		public static void SetEnvironmentVariables()
		{
		}
	}
}
