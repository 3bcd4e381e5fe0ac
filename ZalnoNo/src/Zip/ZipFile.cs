/*
 * Models one zip entry and the header records that describe it. ZipFile holds the fields shared by
 * the local header, the optional data descriptor and the central directory record. Its Read and
 * Write methods move those fields through a ZipReader or ZipWriter one by one in record order, and
 * reads check the record signature first. Date and time live in one DateTime and are converted to
 * the packed 16-bit forms by DosDate and DosTime. ZipFiles maps entry names to entries, sorted and
 * matched without regard to case.
 */
using System;
using System.Collections.Generic;

namespace ZalnoNo.Zip
{
	/// <summary>
	/// Thrown when a record signature does not match.
	/// </summary>
	public class ZipException : Exception
	{
		public ZipException (string reason)
			: base (reason)
		{
		}
	}

    public class ZipFile
	{
		/// <summary>
		/// Both versions start at 10, with an empty name, comment and extra field. Position stays
		/// -1 until a central record supplies it.
		/// </summary>
		public ZipFile ()
		{
			UInt16 version = 10;
			VersionToExtract = version;
			VersionMadeBy = version;
			FileName = "";
			Comments = "";
			Position = -1;
			ExtraField = new byte[0];
		}

		public UInt16 VersionMadeBy
		{
			get { return _versionMadeBy; }
			set { _versionMadeBy = value; }
		}

		public UInt16 VersionToExtract
		{
			get { return _versionToExtract; }
			set { _versionToExtract = value; }
		}

		public string FileName
		{
			get { return _fileName; }
			set { _fileName = value; }
		}

		public string Comments
		{
			get { return _comments; }
			set { _comments = value; }
		}

		public DateTime FileTime
		{
			get { return _fileTime; }
			set { _fileTime = value; }
		}

		public UInt16 DiskNumberStart
		{
			get { return _diskNumberStart; }
			set { _diskNumberStart = value; }
		}

		/// <summary>
		/// Read from the central record as 32 bits and written truncated to 32 bits.
		/// </summary>
		public Int64 Position
		{
			get { return _position; }
			set { _position = value; }
		}

		public ZipFlags Flags
		{
			get { return _flags; }
			set { _flags = value; }
		}

		public ZipMethod Method
		{
			get { return _method; }
			set { _method = value; }
		}

		public UInt32 Crc
		{
			get { return _crc; }
			set { _crc = value; }
		}

		public Int64 CompressedSize
		{
			get { return _compressedSize; }
			set { _compressedSize = value; }
		}

		public Int64 UncompressedSize
		{
			get { return _uncompressedSize; }
			set { _uncompressedSize = value; }
		}

		/// <summary>
		/// Percentage saved: 100 − compressed/uncompressed × 100, computed in float. So 25 of 100
		/// bytes gives 75, and a compressed size larger than the original gives a negative value.
		/// An uncompressed size of zero yields 0.
		/// </summary>
		public double Ratio
		{
			get
			{
				double ratio;
				if (UncompressedSize != 0) {
					ratio = 100.0 - ((float)CompressedSize) / ((float)UncompressedSize) * 100.0;
				} else {
					ratio = 0.0;
				}
				return ratio;
			}
		}

		public UInt16 InternalAttributes
		{
			get { return _internalAttributes; }
			set { _internalAttributes = value; }
		}

		public UInt32 ExternalAttributes
		{
			get { return _externalAttributes; }
			set { _externalAttributes = value; }
		}

		public byte[] ExtraField
		{
			get { return _extraField; }
			set { _extraField = value; }
		}

		/// <summary>
		/// Packs the day in bits 0–4, the month in bits 5–8 and the year offset from 1980 in bits
		/// 9–15. The setter adds 1980 back and keeps the time of day. A zero month or day makes the
		/// DateTime constructor throw.
		/// </summary>
		private UInt16 DosDate
		{
			get
			{
				DateTime time = FileTime;
				int year = time.Year;
				if (year >= 1980) {
					year -= 1980;
				} else if (year > 80) {
					year -= 80;
				}
				return (UInt16)(time.Day + 32 * time.Month + 512 * year);
			}
			set
			{
				int year = (value >> 9) & 127;
				int month = (value >> 5) & 15;
				int day = value & 31;
				year += 1980;
				FileTime = new DateTime (year, month, day, FileTime.Hour, FileTime.Minute, FileTime.Second);
			}
		}

		/// <summary>
		/// Packs the hour in bits 11–15, the minute in bits 5–10 and half the seconds in bits 0–4.
		/// 13:45:31 gives 15 + 32×45 + 2048×13 = 28079, which reads back as 13:45:30, so odd
		/// seconds lose one. The setter keeps the date part.
		/// </summary>
		private UInt16 DosTime
		{
			get
			{
				DateTime time = FileTime;
				return (UInt16)((time.Second / 2) + 32 * time.Minute + 2048 * time.Hour);
			}
			set
			{
				int hour = (value >> 11) & 31;
				int minute = (value >> 5) & 63;
				int second = (value & 31) * 2;
				FileTime = new DateTime (FileTime.Year, FileTime.Month, FileTime.Day, hour, minute, second);
			}
		}

		/// <summary>
		/// A bad signature throws before any field changes. With HasDataDescriptor set, the crc and
		/// sizes read here may be the zeros WriteLocalFileHeader writes, and ReadDataDescriptor
		/// then supplies the real values.
		/// </summary>
		public void ReadLocalFileHeader (ZipReader reader)
		{
			UInt32 magic = reader.Read32 ();
			if (magic != 0x04034B50) {
				throw new ZipException ("Bad LocalFileHeader magic");
			}

			VersionToExtract = reader.Read16 ();
			Flags = (ZipFlags)reader.Read16 ();
			Method = (ZipMethod)reader.Read16 ();
			// Time comes before date in the record. Each setter keeps the other half, so both end
			// up in FileTime.
			DosTime = reader.Read16 ();
			DosDate = reader.Read16 ();
			Crc = reader.Read32 ();
			CompressedSize = reader.Read32 ();
			UncompressedSize = reader.Read32 ();
			UInt16 fileNameLength = reader.Read16 ();
			UInt16 extraFieldLength = reader.Read16 ();

			byte[] fname = new byte[fileNameLength];
			reader.Read (fname, fileNameLength);
			// Names are decoded as UTF-8 here, while the Write methods encode them with ToAscii.
			FileName = ZipUtil.ToUnicode (fname);

			ExtraField = new byte[extraFieldLength];
			reader.Read (ExtraField, extraFieldLength);
		}

		/// <summary>
		/// Reads from the reader's current position, so the caller must have moved past the entry's
		/// data. Does nothing when the flag is clear.
		/// </summary>
		public void ReadDataDescriptor (ZipReader reader)
		{
			if ((Flags & ZipFlags.HasDataDescriptor) != 0) {
				Crc = reader.Read32 ();
				// The descriptor may begin with its own signature.
				if (Crc == 0x08074B50) {
					Crc = reader.Read32 ();
				}
				CompressedSize = reader.Read32 ();
				UncompressedSize = reader.Read32 ();
			}
		}

		/// <summary>
		/// Adds the central-only fields to what the local header carries: version made by, comment,
		/// disk, attributes and Position. The name, extra field and comment follow, in that order.
		/// </summary>
		public void ReadCentralFileHeader (ZipReader reader)
		{
			UInt32 magic = reader.Read32 ();
			if (magic != 0x02014B50) {
				throw new ZipException ("Bad CentralFileHeader magic");
			}

			VersionMadeBy = reader.Read16 ();
			VersionToExtract = reader.Read16 ();
			Flags = (ZipFlags)reader.Read16 ();
			Method = (ZipMethod)reader.Read16 ();
			DosTime = reader.Read16 ();
			DosDate = reader.Read16 ();
			Crc = reader.Read32 ();
			CompressedSize = reader.Read32 ();
			UncompressedSize = reader.Read32 ();

			UInt16 fileNameLength = reader.Read16 ();
			UInt16 extraFieldLength = reader.Read16 ();
			UInt16 commentLength = reader.Read16 ();
			DiskNumberStart = reader.Read16 ();
			InternalAttributes = reader.Read16 ();
			ExternalAttributes = reader.Read32 ();
			Position = reader.Read32 ();

			byte[] fname = new byte[fileNameLength];
			reader.Read (fname, fileNameLength);
			FileName = ZipUtil.ToUnicode (fname);

			ExtraField = new byte[extraFieldLength];
			reader.Read (ExtraField, extraFieldLength);

			byte[] comments = new byte[commentLength];
			reader.Read (comments, commentLength);
			Comments = ZipUtil.ToUnicode (comments);
		}

		/// <summary>
		/// With HasDataDescriptor set, zeros stand in for the crc and sizes so this header can be
		/// written before they are known. WriteDataDescriptor writes the real values after the
		/// data, with no signature.
		/// </summary>
		public void WriteLocalFileHeader (ZipWriter writer)
		{
			byte[] fname = ZipUtil.ToAscii (FileName);

			writer.Write32 (0x04034B50);
			writer.Write16 (VersionToExtract);
			writer.Write16 ((UInt16)Flags);
			writer.Write16 ((UInt16)Method);
			writer.Write16 (DosTime);
			writer.Write16 (DosDate);
			if ((Flags & ZipFlags.HasDataDescriptor) != 0) {
				writer.Write32 (0);
				writer.Write32 (0);
				writer.Write32 (0);
			} else {
				writer.Write32 (Crc);
				writer.Write32 ((UInt32)CompressedSize);
				writer.Write32 ((UInt32)UncompressedSize);
			}
			// Lengths come from the encoded bytes, not the string length.
			writer.Write16 ((UInt16)fname.Length);
			writer.Write16 ((UInt16)ExtraField.Length);

			writer.Write (fname);
			writer.Write (ExtraField);
		}

		public void WriteDataDescriptor (ZipWriter writer)
		{
			if ((Flags & ZipFlags.HasDataDescriptor) != 0) {
				writer.Write32 (Crc);
				writer.Write32 ((UInt32)CompressedSize);
				writer.Write32 ((UInt32)UncompressedSize);
			}
		}

		/// <summary>
		/// Writes fields in the same order ReadCentralFileHeader reads them.
		/// </summary>
		public void WriteCentralFileHeader (ZipWriter writer)
		{
			byte[] fname = ZipUtil.ToAscii (FileName);
			byte[] comments = ZipUtil.ToAscii (Comments);

			writer.Write32 (0x02014B50);
			writer.Write16 (VersionMadeBy);
			writer.Write16 (VersionToExtract);
			writer.Write16 ((UInt16)Flags);
			writer.Write16 ((UInt16)Method);
			writer.Write16 (DosTime);
			writer.Write16 (DosDate);
			writer.Write32 (Crc);
			writer.Write32 ((UInt32)CompressedSize);
			writer.Write32 ((UInt32)UncompressedSize);
			writer.Write16 ((UInt16)fname.Length);
			writer.Write16 ((UInt16)ExtraField.Length);
			writer.Write16 ((UInt16)comments.Length);
			writer.Write16 (DiskNumberStart);
			writer.Write16 (InternalAttributes);
			writer.Write32 ((UInt32)ExternalAttributes);
			writer.Write32 ((UInt32)Position);

			writer.Write (fname);
			writer.Write (ExtraField);
			writer.Write (comments);
		}

		UInt16 _versionMadeBy;
		UInt16 _versionToExtract;

		string _fileName;
		string _comments;
		DateTime _fileTime;

		UInt16 _diskNumberStart;
		Int64 _position;

		ZipFlags _flags;
		ZipMethod _method;

		UInt32 _crc;
		Int64 _compressedSize;
		Int64 _uncompressedSize;

		UInt16 _internalAttributes;
		UInt32 _externalAttributes;

		byte[] _extraField;
	}

	/// <summary>
	/// Keys compare with CurrentCultureIgnoreCase, so "A.TXT" and "a.txt" are one key, and Add of
	/// the second throws. Enumeration follows that comparer's order.
	/// </summary>
	public class ZipFiles : SortedDictionary<string, ZipFile>
	{
		public ZipFiles ()
			: base (StringComparer.CurrentCultureIgnoreCase)
		{
		}
	}
}
