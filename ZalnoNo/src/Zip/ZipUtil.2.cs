/*
 * Reads and writes ZIP archives held in a single stream. ZipWriter writes each entry's local
 * header, optional encryption header and data as Add is called, and records the entry in a
 * CentralDirectory. Close then writes the central headers, an optional signature record and the
 * end record. ZipReader works the other way on construction: CentralDirectory finds the end record
 * near the stream's end, follows its offset to the central headers and builds the entry list. Open
 * seeks to an entry's local header and returns a ZRStream, wrapped in a ZRDeflateStream for
 * deflated data, which decrypts through ZipCrypter and checks the CRC on close.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace ZalnoNo.Zip
{
/// <summary>
/// Holds the entry list, archive comment, central directory offset and optional digital signature.
/// ZipReader fills it through Read, and ZipWriter emits it through Write when it closes.
/// </summary>
internal class CentralDirectory
{
	List<ZipFile> _zipFiles;
	string _comments;
	/// <summary>
	/// Offset of the first central file header: taken from the end record when reading, and set to
	/// the writer's position when writing.
	/// </summary>
	long _position;
	byte[] _signature;

	public CentralDirectory()
	{
		_zipFiles = new List<ZipFile>();
		Comments = "";
	}

	public long Position
	{
		get { return _position; }
		set { _position = value; }
	}

	public string Comments
	{
		get { return _comments; }
		set { _comments = value; }
	}

	public byte[] Signature
	{
		get { return _signature; }
		set { _signature = value; }
	}

	public List<ZipFile> Files
	{
		get { return _zipFiles; }
	}

	/// <summary>
	/// Order matters. Find leaves the reader on the end record, which ReadEndOfCentralDirectory
	/// parses to set Position. ReadCentralDirectory jumps there and stops at the first record that
	/// is not a central header, which is where ReadDigitalSignature looks.
	/// </summary>
	public void Read(ZipReader reader)
	{
		FindEndOfCentralDirectory(reader);
		ReadEndOfCentralDirectory(reader);
		ReadCentralDirectory(reader);
		ReadDigitalSignature(reader);
	}

	/// <summary>
	/// Scans the last 10240 bytes, or the whole stream if it is shorter, backwards for the end
	/// record, so the match nearest the end wins.
	/// </summary>
	private void FindEndOfCentralDirectory(ZipReader reader)
	{
		const int BufferSize = 10240;

		int bufferLength = BufferSize;
		long bufferStart = reader.Length - bufferLength;

		// For a 5000-byte stream bufferStart is -4760, so all 5000 bytes are buffered and the scan
		// starts at index 4978.
		if (bufferStart < 0)
		{
			bufferLength = (int)reader.Length;
			bufferStart = 0;
		}

		reader.Position = bufferStart;
		byte[] buffer = new byte[bufferLength];
		reader.Read(buffer, bufferLength);

		long eocdPos = -1;
		bool found = false;

		// 22 is the end record's fixed size: a 4-byte signature, four 16-bit counts, two 32-bit
		// fields and a 16-bit comment length. Starting there keeps i+3 inside the buffer. A stream
		// under 22 bytes runs no iterations and throws below.
		for (int i = bufferLength - 22; i >= 0; i--)
		{
			// These are the bytes of 0x06054b50 in little-endian order, the same value
			// ReadEndOfCentralDirectory checks.
			if (buffer[i] == 0x50 && buffer[i + 1] == 0x4b &&
				buffer[i + 2] == 0x05 && buffer[i + 3] == 0x06)
			{
				eocdPos = bufferStart + i;
				found = true;
				break;
			}
		}

		if (!found)
			throw new ZipException("EndOfCentralDirectory not found");

		reader.Position = eocdPos;
	}

	private void ReadEndOfCentralDirectory(ZipReader reader)
	{
		// All fields are read before any check, so the position always lands on the comment bytes.
		uint signature = reader.Read32();
		ushort diskNumber = reader.Read16();
		ushort centralDirectoryDisk = reader.Read16();
		ushort entriesOnDisk = reader.Read16();
		ushort totalEntries = reader.Read16();

		// The central directory size is skipped; central headers are read until a different
		// signature appears.
		reader.Read32();
		uint cdOffset = reader.Read32();
		ushort commentLength = reader.Read16();

		if (signature != 0x06054b50)
			throw new ZipException("Bad EndOfCentralDirectory magic");

		// Only single-disk archives pass: both disk numbers must be zero and the on-disk count
		// must equal the total.
		if (diskNumber != 0 || diskNumber != centralDirectoryDisk || entriesOnDisk != totalEntries)
			throw new ZipException("Cannot handle multi-file Zip archives");

		if (reader.Position + commentLength > reader.Length)
			throw new ZipException("Comment too long");

		byte[] b = new byte[commentLength];
		reader.Read(b, commentLength);
		Comments = ZipUtil.ToUnicode(b);

		// Central headers are reached through this offset, not by scanning.
		Position = cdOffset;
	}

	/// <summary>
	/// Always consumes four bytes; when they are not the signature record, Signature stays null.
	/// </summary>
	public void ReadDigitalSignature(ZipReader reader)
	{
		const uint DigitalSignature = 0x05054b50;
		uint signature = reader.Read32();

		if (signature == DigitalSignature)
		{
			ushort length = reader.Read16();
			Signature = new byte[length];
			reader.Read(Signature, length);
		}
	}

	private void ReadCentralDirectory(ZipReader reader)
	{
		reader.Position = Position;

		while (true)
		{
			// Peeks at the signature and rewinds, so ReadCentralFileHeader starts at the record's
			// first byte. Any other value ends the list.
			uint signature = reader.Read32();
			reader.Position -= 4;

			if (signature != 0x02014B50)
				break;

			ZipFile file = new ZipFile();
			file.ReadCentralFileHeader(reader);
			Files.Add(file);
		}
	}

	/// <summary>
	/// Writes nothing when Signature is null or empty.
	/// </summary>
	public void WriteDigitalSignature(ZipWriter writer)
	{
		if (Signature != null && Signature.Length > 0)
		{
			writer.Write32(0x05054b50);
			writer.Write16((ushort)Signature.Length);
			writer.Write(Signature);
		}
	}

	/// <summary>
	/// Called after the central headers and any signature record, so endOfCD minus Position is the
	/// directory size including that record. For example, headers starting at 1000 with this record
	/// at 1250 give a size of 250.
	/// </summary>
	public void WriteEndOfCentralDirectory(ZipWriter writer)
	{
		long endOfCD = writer.Position;
		byte[] comments = ZipUtil.ToAscii(Comments);

		writer.Write32(0x06054b50);
		// Disk numbers are zero and both counts are equal, which matches the single-disk rule
		// enforced on reading.
		writer.Write16(0);
		writer.Write16(0);
		writer.Write16((ushort)Files.Count);
		writer.Write16((ushort)Files.Count);
		writer.Write32((uint)(endOfCD - Position));
		writer.Write32((uint)Position);
		writer.Write16((ushort)comments.Length);
		writer.Write(comments);
	}

	public void Write(ZipWriter writer)
	{
		// Captured before the first header is written so the end record can point back to it.
		Position = writer.Position;

		foreach (ZipFile file in Files)
			file.WriteCentralFileHeader(writer);

		WriteDigitalSignature(writer);
		WriteEndOfCentralDirectory(writer);
	}
}

/// <summary>
/// The ZIP format's traditional password cipher: three 32-bit keys, advanced by every plaintext
/// byte, yield one keystream byte per data byte. State moves with each call, so bytes must pass
/// through in stream order.
/// </summary>
internal class ZipCrypter
{
	uint K0;
	uint K1;
	uint K2;
	/// <summary>
	/// Keys after the password has been absorbed; KeySchedule restores them so every entry starts
	/// from the same state.
	/// </summary>
	uint initK0;
	uint initK1;
	uint initK2;
	RandomNumberGenerator _random;

	public ZipCrypter(string password)
	{
		_random = RandomNumberGenerator.Create();
		byte[] passwordBytes = ZipUtil.ToAscii(password);
		// Fixed starting keys, followed by one UpdateKeys call per password byte.
		K0 = 0x12345678;
		K1 = 0x23456789;
		K2 = 0x34567890;

		for (int i = 0; i < passwordBytes.Length; i++)
			UpdateKeys(passwordBytes[i]);

		initK0 = K0;
		initK1 = K1;
		initK2 = K2;
	}

	public void KeySchedule()
	{
		K0 = initK0;
		K1 = initK1;
		K2 = initK2;
	}

	/// <summary>
	/// Decrypting the first 11 bytes only advances the keys. The twelfth byte must equal the CRC's
	/// high byte, e.g. 0xA1 for CRC 0xA1B2C3D4. Afterwards the keys are positioned for the entry's
	/// data, so this same instance must decrypt it.
	/// </summary>
	public bool ParseEncryptionHeader(byte[] encryptionHeader, uint crc)
	{
		KeySchedule();

		for (int i = 0; i < 11; i++)
			DecryptByte(encryptionHeader[i]);

		return DecryptByte(encryptionHeader[11]) == (crc >> 24);
	}

	/// <summary>
	/// Encrypts 11 random bytes plus the CRC's high byte, mirroring ParseEncryptionHeader. This
	/// leaves the keys ready to encrypt the entry's data.
	/// </summary>
	public byte[] MakeEncryptionHeader(uint crc)
	{
		KeySchedule();

		byte[] encryptionHeader = new byte[12];
		byte[] randomBytes = new byte[11];
		_random.GetBytes(randomBytes);

		for (int i = 0; i < 11; i++)
			encryptionHeader[i] = EncryptByte(randomBytes[i]);
		encryptionHeader[11] = EncryptByte((byte)(crc >> 24));

		return encryptionHeader;
	}

	/// <summary>
	/// Both directions advance the keys on the plaintext byte, which keeps encryption and
	/// decryption in step.
	/// </summary>
	public byte EncryptByte(byte P)
	{
		byte K = GetKeyByte();
		UpdateKeys(P);
		return (byte)(P ^ K);
	}

	public byte DecryptByte(byte C)
	{
		byte P = (byte)(C ^ GetKeyByte());
		UpdateKeys(P);
		return P;
	}

	private void UpdateKeys(byte c)
	{
		K0 = ZipUtil.Crc32(K0, c);
		K1 = K1 + (K0 & 0xff);
		K1 = K1 * 134775813 + 1;
		K2 = ZipUtil.Crc32(K2, K1 >> 24);
	}

	/// <summary>
	/// Setting bit 1 keeps temp nonzero. For example, K2 = 0 gives temp 2, 2*3 = 6, and 6 &gt;&gt;
	/// 8 gives key byte 0.
	/// </summary>
	private byte GetKeyByte()
	{
		uint temp = (uint)((K2 | 2) & 0xffff);
		return (byte)(((temp * (temp ^ 1)) >> 8) & 0xff);
	}

}

/// <summary>
/// Writes an archive sequentially: call Add or AddDirectory for each entry, then Close to append
/// the central directory. Compress and Password are read on each Add, so a change applies only to
/// later entries.
/// </summary>
public class ZipWriter
{
	CentralDirectory _directory;
	ZipFiles _files;
	Stream _stream;
	ZipCrypter _crypter;
	/// <summary>
	/// One 8 KB buffer reused for the CRC, compression and output passes.
	/// </summary>
	byte[] _buffer;
	/// <summary>
	/// A single temporary file reused for every compressed entry; it is deleted after each Add and
	/// again on Close.
	/// </summary>
	string _tempFileName;
	bool _closed;
	bool _compress;

	public ZipWriter(string fileName)
	{
		Initialize(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None));
	}

	public ZipWriter(Stream stream)
	{
		Initialize(stream);
	}

	private void Initialize(Stream stream)
	{
		_stream = stream;
		_files = new ZipFiles();
		_directory = new CentralDirectory();
		_buffer = new byte[8192];
		_tempFileName = Path.GetTempFileName();
		_compress = true;
	}

	public string Comments
	{
		get { return _directory.Comments; }
		set { _directory.Comments = value; }
	}

	public bool Compress
	{
		get { return _compress; }
		set { _compress = value; }
	}

	public string Password
	{
		set
		{
			if (value == null)
				_crypter = null;
			else
				_crypter = new ZipCrypter(value);
		}
	}

	public ZipFiles Files
	{
		get { return _files; }
	}

	/// <summary>
	/// Entry offsets and the directory offset come from the stream's position, so the stream must
	/// support Position.
	/// </summary>
	internal long Position
	{
		get { return _stream.Position; }
	}

	/// <summary>
	/// Little-endian, as ZIP fields are stored; ZipReader.Read32 reverses this.
	/// </summary>
	internal void Write32(uint v)
	{
		_stream.WriteByte((byte)((v >> 0) & 0xff));
		_stream.WriteByte((byte)((v >> 8) & 0xff));
		_stream.WriteByte((byte)((v >> 16) & 0xff));
		_stream.WriteByte((byte)((v >> 24) & 0xff));
	}

	internal void Write16(ushort v)
	{
		_stream.WriteByte((byte)((v >> 0) & 0xff));
		_stream.WriteByte((byte)((v >> 8) & 0xff));
	}

	internal void Write(byte[] v)
	{
		_stream.Write(v, 0, v.Length);
	}

	internal void Write(byte[] v, int length)
	{
		_stream.Write(v, 0, length);
	}

	public void Add(string path)
	{
		Add(path, Path.GetFileName(path));
	}

	public void Add(string path, string zipName)
	{
		FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		try
		{
			Add(stream, zipName, File.GetLastWriteTime(path), File.GetAttributes(path));
		}
		finally
		{
			stream.Close();
		}
	}

	/// <summary>
	/// Uses the current time as the timestamp and Archive as the only attribute.
	/// </summary>
	public void Add(byte[] content, string zipName)
	{
		MemoryStream stream = new MemoryStream(content);
		Add(stream, zipName, DateTime.Now.ToLocalTime(), FileAttributes.Archive);
		stream.Close();
	}

	/// <summary>
	/// The content stream must be seekable: it is rewound to compute the CRC and rewound again when
	/// its raw bytes are copied.
	/// </summary>
	public void Add(Stream content, string zipName, DateTime fileTime, FileAttributes attributes)
	{
		if (_closed)
			throw new InvalidOperationException();

		// Names are stored with forward slashes and no trailing slash; AddDirectory adds the slash
		// instead.
		zipName = zipName.Replace(Path.DirectorySeparatorChar, '/');

		if (zipName.EndsWith("/"))
			zipName = zipName.Substring(0, zipName.Length - 1);

		// Keeps only the read-only, hidden, system and archive bits.
		attributes &= FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive;

		Stream tempFile = null;
		Stream compressor = null;
		int nCompressedBytes = 0;

		try
		{
			ZipFile zipFile = new ZipFile();
			zipFile.Crc = 0;
			zipFile.UncompressedSize = 0;
			zipFile.CompressedSize = 0;
			zipFile.Flags = ZipFlags.DeflateNormal;
			zipFile.Method = ZipMethod.Stored;
			zipFile.FileName = zipName;
			// Offset of the local header, which ZipReader.Open later seeks to.
			zipFile.Position = Position;
			zipFile.FileTime = fileTime;
			zipFile.InternalAttributes = 0;
			zipFile.ExternalAttributes = (uint)attributes;
			Files.Add(zipName, zipFile);
			_directory.Files.Add(zipFile);

			content.Seek(0, SeekOrigin.Begin);
			int nBytes;

			// Deflated bytes go to the temp file, while the CRC and uncompressed size are taken
			// over the original bytes.
			if (Compress)
			{
				if (compressor == null)
				{
					tempFile = new FileStream(_tempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
					// leaveOpen is true, so closing the compressor flushes its final block but
					// keeps tempFile open for measuring and copying.
					compressor = new DeflateStream(tempFile, CompressionMode.Compress, true);
				}

				while ((nBytes = content.Read(_buffer, 0, _buffer.Length)) > 0)
				{
					zipFile.Crc = ZipUtil.Crc32(zipFile.Crc, _buffer, 0, nBytes);
					zipFile.UncompressedSize += nBytes;
					compressor.Write(_buffer, 0, nBytes);
				}

				compressor.Close();

				if (tempFile == null)
					tempFile = new FileStream(_tempFileName, FileMode.Open, FileAccess.Read, FileShare.Read);

				zipFile.CompressedSize = tempFile.Length - nCompressedBytes;

				// Deflated data is kept only when strictly smaller. For example, 100 bytes that
				// deflate to 120 are stored with CompressedSize 100, and the original content is
				// copied below.
				if (zipFile.CompressedSize < zipFile.UncompressedSize)
				{
					content = tempFile;
					zipFile.Method = ZipMethod.Deflated;
					zipFile.Flags |= ZipFlags.ImplodingWith8KWindow;
				}
				else
				{
					zipFile.CompressedSize = zipFile.UncompressedSize;
					nCompressedBytes = 0;
				}
			}
			else
			{
				// Just copy it...
				while ((nBytes = content.Read(_buffer, 0, _buffer.Length)) > 0)
				{
					zipFile.Crc = ZipUtil.Crc32(zipFile.Crc, _buffer, 0, nBytes);
					zipFile.UncompressedSize += nBytes;
				}

				zipFile.CompressedSize = zipFile.UncompressedSize;
			}

			byte[] encryptionHeader;

			// The 12-byte header is counted in CompressedSize, e.g. 100 stored bytes become 112;
			// ZRStream subtracts it again for deflated entries. The header is built from the
			// finished CRC.
			if (_crypter != null)
			{
				encryptionHeader = _crypter.MakeEncryptionHeader(zipFile.Crc);
				zipFile.Flags |= ZipFlags.Encrypted;
				zipFile.CompressedSize += encryptionHeader.Length;
			}
			else
				encryptionHeader = new byte[0];

			zipFile.WriteLocalFileHeader(this);
			Write(encryptionHeader);
			// Copies from the start of either the temp file (deflated) or the original content
			// (stored). Each byte is encrypted in order after the header, so the keystream
			// continues from MakeEncryptionHeader.
			content.Seek(nCompressedBytes, SeekOrigin.Begin);

			while ((nBytes = content.Read(_buffer, 0, _buffer.Length)) > 0)
			{
				if (_crypter != null)
					for (int i = 0; i < nBytes; i++)
						_buffer[i] = _crypter.EncryptByte(_buffer[i]);

				Write(_buffer, nBytes);
			}

			zipFile.WriteDataDescriptor(this);
		}
		finally
		{
			// Runs even on failure. Delete errors are ignored because Close tries to delete the
			// file again.
			if (tempFile != null)
			{
				tempFile.Close();
				try { File.Delete(_tempFileName); } catch { }
			}
		}
	}

	public void AddDirectory(string zipName, DateTime fileTime)
	{
		if (_closed)
			throw new InvalidOperationException();

		zipName = zipName.Replace(Path.DirectorySeparatorChar, '/');

		if (!zipName.EndsWith("/"))
			zipName = zipName + "/";

		ZipFile zipFile = new ZipFile();
		zipFile.Crc = 0;
		zipFile.UncompressedSize = 0;
		zipFile.CompressedSize = 0;
		zipFile.Flags = ZipFlags.DeflateNormal;
		zipFile.Method = ZipMethod.Stored;
		zipFile.FileName = zipName;
		zipFile.Position = Position;
		zipFile.FileTime = fileTime;
		zipFile.InternalAttributes = 0;
		// 0x10 is the directory attribute bit, the value of FileAttributes.Directory.
		zipFile.ExternalAttributes = 0x10;
		Files.Add(zipName, zipFile);
		_directory.Files.Add(zipFile);

		// Only a local header is written, because a directory entry has no data and zero sizes.
		zipFile.WriteLocalFileHeader(this);
	}

	/// <summary>
	/// Runs only once; after it, Add and AddDirectory throw. The central directory covers every
	/// entry added so far, and the stream is closed after it is written.
	/// </summary>
	public void Close()
	{
		if (!_closed)
		{
			_closed = true;

			_directory.Write(this);

			_stream.Close();
			try { File.Delete(_tempFileName); } catch { }
		}
	}
}

/// <summary>
/// Parses the central directory on construction and indexes entries by name. Every stream returned
/// by Open reads from this reader's single stream at its current position, so read one entry
/// through before opening another.
/// </summary>
public class ZipReader
{
	CentralDirectory _directory;
	ZipFiles _files;
	Stream _stream;
	string _password;
	bool _closed;

	public ZipReader(Stream stream)
	{
		Initialize(stream);
	}

	public ZipReader(string fileName)
	{
		FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		try
		{
			Initialize(stream);
		}
		catch
		{
			stream.Close();
			throw;
		}
	}

	private void Initialize(Stream stream)
	{
		_stream = stream;
		_directory = new CentralDirectory();
		// Empty by default. Set Password before calling Open on encrypted entries, because
		// ZRStream builds its cipher from it.
		_password = "";

		_directory.Read(this);
		_files = new ZipFiles();

		foreach (ZipFile f in _directory.Files)
			_files.Add(f.FileName, f);
	}

	public string Comments
	{
		get { return _directory.Comments; }
		set { _directory.Comments = value; }
	}

	public ZipFiles Files
	{
		get { return _files; }
	}

	public byte[] Signature
	{
		get { return _directory.Signature; }
	}

	public string Password
	{
		get { return _password; }
		set
		{
			if (value == null)
				_password = "";
			else
				_password = value;
		}
	}

	internal long Length
	{
		get { return _stream.Length; }
	}

	internal long Position
	{
		get { return _stream.Position; }
		set { _stream.Position = value; }
	}

	/// <summary>
	/// Little-endian, matching ZipWriter.Write16 and Write32.
	/// </summary>
	internal ushort Read16()
	{
		byte b0 = (byte)_stream.ReadByte();
		byte b1 = (byte)_stream.ReadByte();
		return (ushort)(b0 | (b1 << 8));
	}

	internal uint Read32()
	{
		uint b0 = (byte)_stream.ReadByte();
		uint b1 = (byte)_stream.ReadByte();
		uint b2 = (byte)_stream.ReadByte();
		uint b3 = (byte)_stream.ReadByte();

		return b0 | (b1 << 8) | (b2 << 16) | (b3 << 24);
	}

	internal int Read(byte[] buffer, int length)
	{
		return _stream.Read(buffer, 0, length);
	}

	internal int Read(byte[] buffer, int offset, int length)
	{
		return _stream.Read(buffer, offset, length);
	}

	public void Close()
	{
		if (!_closed)
		{
			_closed = true;
			_stream.Close();
		}
	}

	public Stream Open(ZipFile zipFile)
	{
		if (zipFile == null)
			throw new ArgumentException();

		ZRStream s = new ZRStream(this, zipFile.Position);

		// Deflated entries are wrapped so that the CRC is computed over the decompressed bytes.
		if (s.Deflated)
			return new ZRDeflateStream(s);
		else
			return s;
	}

	/// <summary>
	/// Throws FileNotFoundException for an unknown name. Closing src after a full read runs the
	/// entry's CRC check.
	/// </summary>
	public void Extract(string zipEntryName, string fileName)
	{
		if (zipEntryName == null || fileName == null)
			throw new ArgumentException();

		if (!Files.ContainsKey(zipEntryName))
			throw new FileNotFoundException();

		Stream src = null;
		FileStream dst = null;

		try
		{
			src = Open(Files[zipEntryName]);
			dst = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

			byte[] buffer = new byte[16384];
			int nBytes;

			while ((nBytes = src.Read(buffer, 0, buffer.Length)) > 0)
				dst.Write(buffer, 0, nBytes);
		}
		finally
		{
			if (dst != null)
				dst.Close();

			if (src != null)
				src.Close();
		}
	}

	/// <summary>
	/// Decompresses a ZRStream and feeds the output into that stream's CRC. With leaveOpen false,
	/// closing this stream also closes the ZRStream, which runs the check.
	/// </summary>
	class ZRDeflateStream : DeflateStream
	{
		ZRStream _below;

		internal ZRDeflateStream(ZRStream below)
			: base(below, CompressionMode.Decompress, false)
		{
			_below = below;
		}

		public override int Read(byte[] array, int offset, int count)
		{
			int n = base.Read(array, offset, count);
			_below.UpdateCRC(array, offset, n);
			return n;
		}
	}

	/// <summary>
	/// Reads one entry's data starting right after its local header, up to _remain bytes,
	/// decrypting as it goes.
	/// </summary>
	class ZRStream : Stream
	{
		ZipReader _reader;
		ZipFile _zipFile;
		long _position;
		/// <summary>
		/// Archive bytes of this entry still unread; reaching zero enables the CRC check in Close.
		/// </summary>
		long _remain;
		uint _crc;
		bool _closed;
		ZipCrypter _crypter;

		internal ZRStream(ZipReader reader, long zipOffset)
		{
			_reader = reader;
			_zipFile = new ZipFile();
			_zipFile.Position = zipOffset;

			reader.Position = _zipFile.Position;
			_zipFile.ReadLocalFileHeader(reader);

			// With a data descriptor the local header's sizes are zero: they are taken from the
			// central directory.
			if ((_zipFile.Flags & ZipFlags.HasDataDescriptor) != 0)
			{
				ZipFile central = reader.Files[_zipFile.FileName];
				_zipFile.CompressedSize = central.CompressedSize;
				_zipFile.UncompressedSize = central.UncompressedSize;
			}

			_position = 0;
			// Deflated entries count compressed bytes and stored entries count uncompressed bytes.
			// For an encrypted stored entry, UncompressedSize already excludes the header.
			_remain = (Deflated ? _zipFile.CompressedSize : _zipFile.UncompressedSize);
			_crc = 0;

			if ((_zipFile.Flags & ZipFlags.Encrypted) != 0)
			{
				byte[] encryptionHeader = new byte[12];

				_reader.Read(encryptionHeader, encryptionHeader.Length);
				// The compressed size counts the encryption header, which is read here.
				if (Deflated)
					_remain -= encryptionHeader.Length;

				_crypter = new ZipCrypter(_reader.Password);

				if (!_crypter.ParseEncryptionHeader(encryptionHeader, _zipFile.Crc))
					throw new ZipException("Incorrect password");
			}
			else
				_crypter = null;

			if (!Stored && !Deflated)
				throw new ZipException("Unsupported Compression Method");
		}

		internal bool Deflated
		{
			get { return _zipFile.Method == ZipMethod.Deflated; }
		}

		internal bool Stored
		{
			get { return _zipFile.Method == ZipMethod.Stored; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override long Position
		{
			get { return _position; }
			set { throw new NotSupportedException(); }
		}

		public override long Length
		{
			// Reports the uncompressed size even for deflated entries, whose decompressed bytes
			// come through ZRDeflateStream.
			get { return _zipFile.UncompressedSize; }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Limits count to the remaining bytes so reading stops at the entry's end and does not run
		/// into the next record. Stored data updates the CRC here, while deflated data is handled
		/// by ZRDeflateStream on its output.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_closed)
				throw new InvalidOperationException();

			if (count > _remain)
				count = (int)_remain;

			int nBytes = _reader.Read(buffer, offset, count);
			_position += nBytes;
			_remain -= nBytes;

			if (_crypter != null)
			{
				for (int i = 0; i < nBytes; i++)
					buffer[offset + i] = _crypter.DecryptByte(buffer[offset + i]);
			}

			if (Stored)
				UpdateCRC(buffer, offset, nBytes);

			return nBytes;
		}

		internal void UpdateCRC(byte[] buffer, int offset, int count)
		{
			_crc = ZipUtil.Crc32(_crc, buffer, offset, count);
		}

		public override void Close()
		{
			if (!_closed)
			{
				_closed = true;

				// Verification runs only after every byte has been read, so closing a partly read
				// entry skips it. ReadDataDescriptor starts at the reader's current position,
				// right after the data.
				if (_remain == 0)
				{
					_zipFile.ReadDataDescriptor(_reader);

					if (_crc != _zipFile.Crc)
						throw new ZipException("CRC verification failed.");
				}
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Flush()
		{
		}
	}
}

/// <summary>
/// Bits 1 and 2 mean different things for each method: ImplodingWith8KWindow and DeflateMaximum
/// share 0x0002, and ImplodingWith3SFTrees and DeflateFast share 0x0004.
/// </summary>
[Flags]
public enum ZipFlags : uint
{
	// bit 0 - if set, this bit indicates that the file is encrypted
	Encrypted = 0x0001,

	// Compression Flags
	//
	// bit 1&2 - Set the compression mode
	//   0 - Normal compression mode
	//   2 - Maximum compression mode
	//   4 - Fast compression mode
	//   6 - Super compression mode
	ImplodingWith8KWindow = 0x0002,
	ImplodingWith3SFTrees = 0x0004,

	DeflateNormal = 0x0000,
	DeflateMaximum = 0x0002,
	DeflateFast = 0x0004,
	DeflateSuperFast = 0x0006,

	// bit 3 - If this bit is set, the fields crc-32, compressed
	//  size and uncompressed size are set to zero in the
	//  local header.  The correct values are in the data descriptor
	//  immediately following the compressed data.
	HasDataDescriptor = 0x0008,

	// Bit 5 - Indicate that compressed patched data is being used
	CompressedPatchedData = 0x0020
}

/// <summary>
/// The values are the ZIP format's compression method codes; the reader and writer here handle only
/// Stored and Deflated.
/// </summary>
public enum ZipMethod
{
	Stored = 0,
	Shrunk = 1,
	Reduced1 = 2,
	Reduced2 = 3,
	Reduced3 = 4,
	Reduced4 = 5,
	Imploded = 6,
	Tokenized = 7,
	Deflated = 8,
	Deflated64 = 9,
	PKWare = 10
}
}
